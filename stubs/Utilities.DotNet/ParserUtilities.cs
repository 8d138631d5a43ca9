// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

using System.Globalization;

namespace Utilities.DotNet;

/// <summary>
/// Parsing of texts entered by users or read from files.
/// </summary>
public static class ParserUtilities
{
    /// <summary>
    /// Parses an absolute URI.
    /// </summary>
    /// <exception cref="UriFormatException">The text is not an absolute URI.</exception>
    public static Uri ParseUri(string text)
    {
        return new Uri(text.Trim(), UriKind.Absolute);
    }

    /// <summary>
    /// Parses an absolute URI.
    /// </summary>
    public static bool TryParseUri(string? text, out Uri uri)
    {
        return Uri.TryCreate(text?.Trim(), UriKind.Absolute, out uri!);
    }

    /// <summary>
    /// Parses an integer written with the invariant culture, as <paramref name="options"/> allow.
    /// </summary>
    internal static bool TryParseInt(string? text, EIntParseOptions options, out int value)
    {
        NumberStyles styles = options.HasFlag(EIntParseOptions.DisallowDecimals)
            ? NumberStyles.Integer
            : NumberStyles.Integer | NumberStyles.AllowDecimalPoint;
        return int.TryParse(text, styles, CultureInfo.InvariantCulture, out value);
    }
}
