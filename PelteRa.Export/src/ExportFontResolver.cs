using System;
using System.Collections.Generic;
using PdfSharpCore.Fonts;
using PdfSharpCore.Utils;


namespace PelteRa.Export
{
    /// <summary>
    /// Resolves the font families the exports name to installed fonts. Where Arial, Consolas or
    /// Segoe UI Symbol is not installed (Linux), DejaVu Sans / DejaVu Sans Mono stand in; without
    /// this PdfSharpCore would take the first font it finds. One instance serves every renderer,
    /// since the resolver must not change once used.
    /// </summary>
    public sealed class ExportFontResolver : IFontResolver
    {
        public static ExportFontResolver Instance { get; } = new ExportFontResolver();

        private static readonly Dictionary<String, String> s_substitutes = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Arial"]           = "DejaVu Sans",
            ["Consolas"]        = "DejaVu Sans Mono",
            ["Segoe UI Symbol"] = "DejaVu Sans",
        };

        private readonly FontResolver m_installed = new() { NullIfFontNotFound = true };

        public String DefaultFontName => m_installed.DefaultFontName;

        public FontResolverInfo ResolveTypeface(String familyName, Boolean isBold, Boolean isItalic)
        {
            // An unknown family is set in the house font rather than whatever font comes first.
            return m_installed.ResolveTypeface(familyName, isBold, isItalic)
                   ?? (s_substitutes.TryGetValue(familyName, out String substitute) ? m_installed.ResolveTypeface(substitute, isBold, isItalic) : null)
                   ?? m_installed.ResolveTypeface(s_substitutes["Arial"], isBold, isItalic);
        }

        public Byte[] GetFont(String faceName) => m_installed.GetFont(faceName);
    }
}
