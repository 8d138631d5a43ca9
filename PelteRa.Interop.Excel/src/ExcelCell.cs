/*
 * Carries one cell as its text plus the kind, decimal count and rich-text flag that the workbook
 * reader inferred for it.
 */
using System;

namespace PelteRa.Interop.Excel
{
    public enum EExcelCellKind
    {
        Empty,
        Text,
        Number,
        Date,
        Boolean
    }
    
    public sealed record ExcelCell(string Text, EExcelCellKind Kind, int? DecimalPlaces = null, bool HasRichText = false)
    {
        public static readonly ExcelCell Empty = new(string.Empty, EExcelCellKind.Empty);
        /// <summary>
        /// Whitespace-only text counts as blank whatever the Kind says.
        /// </summary>
        public bool IsBlank => string.IsNullOrWhiteSpace(Text);
        public override string ToString() => Text;
    }
}
