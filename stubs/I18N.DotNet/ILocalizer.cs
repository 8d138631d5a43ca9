// Replacement standing in for the I18N.DotNet library, written from its callers in this repository.

namespace I18N.DotNet;

/// <summary>
/// Converts texts written in the base language into the current language.
/// </summary>
public interface ILocalizer
{
    /// <summary>
    /// Localizes a plain text.
    /// </summary>
    string Localize(PlainString text);

    /// <summary>
    /// Localizes the format of a formattable text and then formats it with its arguments.
    /// </summary>
    string Localize(FormattableString text);
}
