using I18N.DotNet;

namespace Vallarix.LMS.LicenseVerification.I18N;

/// <summary>
/// Exposes static members to localize the current library
/// </summary>
public static class LibraryLocalizer
{
    /// <summary>
    /// Overloads forward to the shared library localizer so messages in this library use its own
    /// translation resource.
    /// </summary>
    internal static string Localize(PlainString text)
    {
        return Localizer.Localize(text);
    }

    internal static string Localize(FormattableString text)
    {
        return Localizer.Localize(text);
    }

    /// <summary>
    /// Gets the <see cref="ILocalizer"/> instance that localizes the current library
    /// </summary>
    public static ILocalizer Localizer { get; } = new AutoLoadLocalizer("Resources.I18N.xml", null);
}
