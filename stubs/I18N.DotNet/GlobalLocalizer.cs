// Replacement standing in for the I18N.DotNet library, written from its callers in this repository.

using System.Globalization;

namespace I18N.DotNet;

/// <summary>
/// Localizer shared by the whole program. No translation files are shipped with the program, so texts
/// stay in the base language: formatted texts are formatted with the current culture.
/// </summary>
public static class GlobalLocalizer
{
    public static string Localize(PlainString text)
    {
        return text.Value;
    }

    public static string Localize(FormattableString text)
    {
        return text.ToString(CultureInfo.CurrentCulture);
    }
}
