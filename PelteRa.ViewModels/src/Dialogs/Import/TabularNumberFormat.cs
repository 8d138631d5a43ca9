using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PelteRa.ViewModels.Dialogs.Import;

/// <summary>
/// Which writing convention a SET of numeric text shares — "." or "," as the decimal separator. The locale that wrote the
/// values is a property of the file, not of the tool reading it: one exporter writes "3,3669" and another "3.3669".
/// </summary>
/// <remarks>
/// A CULTURE, not just a separator: only the culture also knows how to group thousands, so "7.654,32341" needs the grouping
/// separator switched too.
/// </remarks>
public static class TabularNumberFormat {
    /// <summary>
    /// The vote in Detect only needs to break ties; without it a tie would have no answer.
    /// </summary>
    public const char DEFAULT_SEPARATOR = '.'; // the invariant convention, and the fallback when the text says nothing either way

    /// <summary>
    /// Each culture pairs one separator with the other as grouping, so the two never share a
    /// character and a text cannot be read both ways by one culture.
    /// </summary>
    private static readonly CultureInfo s_point = Build('.', ',');
    private static readonly CultureInfo s_comma = Build(',', '.');

    /// <summary>The decimal separators supported: "." and ",".</summary>
    public static IReadOnlyList<char> SEPARATORS { get; } = new[] { '.', ',' };

    /// <summary>A read-only invariant culture using the given decimal separator; "," gives the comma culture, anything else the point culture.</summary>
    public static CultureInfo For(char decimalSeparator) {
        return decimalSeparator == ',' ? s_comma : s_point;
    }

    /// <summary>Which decimal separator the given numeric text shares; <see cref="DEFAULT_SEPARATOR"/> when it cannot be told.</summary>
    /// <remarks>
    /// Only texts holding a "." or a "," take part. The texts vote first without thousands grouping, then with it; a tie in
    /// both answers the default.
    /// </remarks>
    public static char Detect(IEnumerable<string> values) {
        if (values == null)
            return DEFAULT_SEPARATOR;

        // Texts with neither separator parse the same under both conventions and would only add
        // equal votes to each side.
        List<string> texts = values.Select(v => v?.Trim() ?? string.Empty).Where(v => v.Length > 0 && v.Any(c => c == '.' || c == ',')).ToList();

        // The first vote forbids grouping because, with grouping allowed, "1,234" parses under
        // both cultures and gives no signal.
        char vote = Vote(texts, NumberStyles.Float);
        if (vote != default)
            return vote;

        // The second vote lets texts such as "7.654,32341" count, since they parse only once the
        // grouping separator is allowed.
        vote = Vote(texts, NumberStyles.Float | NumberStyles.AllowThousands);
        if (vote != default)
            return vote;

        return DEFAULT_SEPARATOR;
    }

    /// <summary>
    /// Counts how many of <paramref name="values"/> parse under each convention with the given styles; answers the separator
    /// of the convention more of them parse under, or <c>'\0'</c> on a tie.
    /// </summary>
    private static char Vote(IReadOnlyList<string> values, NumberStyles styles) {
        int point = values.Count(v => double.TryParse(v, styles, s_point, out _));
        int comma = values.Count(v => double.TryParse(v, styles, s_comma, out _));

        if (point > comma)
            return '.';
        if (comma > point)
            return ',';
        return default;
    }

    /// <summary>Is <paramref name="value"/> a whole number under the given format, sign and thousands grouping allowed?</summary>
    public static bool IsWholeNumber(string value, IFormatProvider format) {
        // Texts with a fractional part fail here because the Integer style allows no decimal
        // point.
        return long.TryParse(value, NumberStyles.Integer | NumberStyles.AllowThousands, format, out _);
    }

    /// <summary>
    /// Is <paramref name="value"/> a finite number under the given format, sign, thousands grouping and exponent allowed?
    /// "NaN" and infinities are not.
    /// </summary>
    public static bool IsNumber(string value, IFormatProvider format) {
        // Rejects "NaN" and infinities and, without an explicit check, also overflow, which parses
        // to infinity.
        return double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, format, out double number) && !double.IsNaN(number) && !double.IsInfinity(number);
    }

    private static CultureInfo Build(char decimalSeparator, char groupSeparator) {
        CultureInfo culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        culture.NumberFormat.NumberDecimalSeparator = decimalSeparator.ToString();
        culture.NumberFormat.NumberGroupSeparator = groupSeparator.ToString();
        // Read-only so that callers handed a shared culture from For cannot change the separators
        // for everyone.
        return CultureInfo.ReadOnly(culture);
    }
}
