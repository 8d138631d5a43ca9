/*
 * Holds one shared localizer loaded from an I18N XML resource, and internal helpers that translate
 * formattable or plain strings through it.
 */
using System;
using System.Reflection;
using I18N.DotNet;

namespace PelteRa.Models.I18N;

public static class LibraryLocalizer
{
    public static ILocalizer Localizer { get; } = new AutoLoadLocalizer(@"Resources.I18N.xml", (Assembly)null);

    internal static string Localize(FormattableString text)
    {
        return Localizer.Localize(text);
    }

    internal static string Localize(PlainString text)
    {
        return Localizer.Localize(text);
    }
}
