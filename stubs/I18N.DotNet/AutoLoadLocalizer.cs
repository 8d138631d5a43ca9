// Replacement standing in for the I18N.DotNet library, written from its callers in this repository.

using System.Globalization;
using System.Reflection;

namespace I18N.DotNet;

/// <summary>
/// Localizer for a library, named after the embedded translation file it loads. No translation files
/// are shipped with the program, so nothing is loaded and texts stay in the base language: formatted
/// texts are formatted with the current culture.
/// </summary>
public class AutoLoadLocalizer : ILocalizer
{
    /// <summary>
    /// Creates the localizer for the translation resource <paramref name="embeddedResourceName"/> of
    /// <paramref name="assembly"/> (the calling assembly when null).
    /// </summary>
    public AutoLoadLocalizer(string embeddedResourceName, Assembly? assembly)
    {
    }

    public string Localize(PlainString text)
    {
        return text.Value;
    }

    public string Localize(FormattableString text)
    {
        return text.ToString(CultureInfo.CurrentCulture);
    }
}
