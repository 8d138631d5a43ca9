/*
 * Turns a cell's style index into number-format facts: whether the cell shows a date, and how many
 * decimal places it shows. The constructor copies the stylesheet's cell formats, indexed by style
 * index, and its custom format codes, keyed by format ID. Both queries resolve the format ID
 * through NumberFormatId and then check custom codes or the built-in tables. A missing styles part
 * leaves both collections empty, so every query then answers null or false.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace PelteRa.Interop.Excel
{
    internal sealed class ExcelNumberFormats
    {
        private const uint GENERAL_FORMAT_ID = 0;
        private const string DATE_CODE_CHARACTERS = "ymdhs";
        /// <summary>
        /// Built-in format IDs that count as dates without any format code being inspected.
        /// </summary>
        private static readonly HashSet<uint> BUILT_IN_DATE_FORMAT_IDS =
        [
            14, 15, 16, 17, 18, 19, 20, 21, 22, 45, 46, 47
        ];
        /// <summary>
        /// Decimal counts for built-in format IDs; an ID missing here and from the custom codes
        /// gives null.
        /// </summary>
        private static readonly Dictionary<uint, int> BUILT_IN_DECIMALS = new()
        {
            [1] = 0, [2] = 2, [3] = 0, [4] = 2, [9] = 0, [10] = 2, [11] = 2,
            [37] = 0, [38] = 0, [39] = 2, [40] = 2, [48] = 1
        };

        private readonly List<CellFormat> m_cellFormats;
        private readonly Dictionary<uint, string> m_customFormats;

        internal ExcelNumberFormats(WorkbookStylesPart? stylesPart)
        {
            m_customFormats = [];
            m_cellFormats = stylesPart?.Stylesheet?.CellFormats?.Elements<CellFormat>().ToList() ?? [];
            foreach (NumberingFormat numberingFormat in stylesPart?.Stylesheet?.NumberingFormats?.Elements<NumberingFormat>() ?? Enumerable.Empty<NumberingFormat>())
            {
                // Formats lacking an ID or a code are skipped; a repeated ID keeps the last code.
                if (numberingFormat.NumberFormatId?.Value is uint formatId && numberingFormat.FormatCode?.Value is string formatCode)
                    m_customFormats[formatId] = formatCode;
            }
        }

        internal bool IsDateFormat(uint? styleIndex)
        {
            uint? numberFormatId = NumberFormatId(styleIndex);
            if (numberFormatId is null)
                return false;
            // Built-in IDs are checked first, so a custom code stored under one of them is never
            // inspected.
            if (BUILT_IN_DATE_FORMAT_IDS.Contains(numberFormatId.Value))
                return true;
            return m_customFormats.TryGetValue(numberFormatId.Value, out string? formatCode) && LooksLikeDateCode(formatCode);
        }

        internal int? DecimalPlaces(uint? styleIndex)
        {
            uint? numberFormatId = NumberFormatId(styleIndex);
            // The general format and unresolved styles return null, so the reader falls back to
            // counting decimals in the stored text.
            if (numberFormatId is null || numberFormatId == GENERAL_FORMAT_ID)
                return null;
            // A custom code takes precedence over the built-in table for the same ID.
            if (m_customFormats.TryGetValue(numberFormatId.Value, out string? formatCode))
                return DecimalPlacesOf(formatCode);
            return BUILT_IN_DECIMALS.TryGetValue(numberFormatId.Value, out int decimals) ? decimals : null;
        }

        internal static int DecimalPlacesOf(string formatCode)
        {
            // Only the first section is measured. Example: "#,##0.00;(#,##0.00)" gives "#,##0.00",
            // with the mark at index 5 followed by two zeros, so the result is 2.
            string section = formatCode.Split(';')[0];
            // The last dot is used, and counting stops at the first character that is not # or 0,
            // so "0.00%" gives 2 and "0." gives 0.
            int decimalMark = section.LastIndexOf('.');
            if (decimalMark < 0)
                return 0;
            int decimals = 0;
            for (int i = decimalMark + 1; i < section.Length; i++)
            {
                char c = section[i];
                if (c is not ('#' or '0'))
                    break;
                decimals++;
            }
            return decimals;
        }

        private uint? NumberFormatId(uint? styleIndex)
        {
            // A missing or out-of-range index gives null rather than throwing.
            if (styleIndex is null || styleIndex.Value >= (uint)m_cellFormats.Count)
                return null;
            return m_cellFormats[(int)styleIndex.Value].NumberFormatId?.Value;
        }

        /// <summary>
        /// True when any of y, m, d, h or s, in either case, appears outside quoted literals,
        /// backslash-escaped characters and bracketed sections. Example: "[Red]0.00" skips the
        /// bracket and finds none, so false; "dd/mm" finds d, so true.
        /// </summary>
        private static bool LooksLikeDateCode(string code)
        {
            bool inQuotes = false;
            for (int i = 0; i < code.Length; i++)
            {
                char c = code[i];
                // Quotes toggle literal mode, and a backslash skips the character after it.
                if (c == '"')
                    inQuotes = !inQuotes;
                else if (!inQuotes && c == '\\')
                    i++;
                else if (!inQuotes && c == '[')
                {
                    int close = code.IndexOf(']', i);
                    // An unclosed bracket ends the scan; otherwise i lands on ']' and the loop's
                    // i++ moves past it.
                    i = close < 0 ? code.Length : close;
                }
                else if (!inQuotes && DATE_CODE_CHARACTERS.IndexOf(char.ToLowerInvariant(c)) >= 0)
                    return true;
            }
            return false;
        }
    }
}
