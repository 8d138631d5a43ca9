/*
 * Opens an .xlsx file read-only and turns each worksheet that has rows into an ExcelSheet, with
 * the first row as headers and the rest as data rows. ReadSheets walks the workbook's sheet list
 * and resolves each sheet's part. ReadRows then converts every cell through ReadCell, using the
 * shared string table and one ExcelNumberFormats per workbook. Each row is padded with empty cells
 * up to every cell's referenced column, so positions match columns. Finding no sheets, or no sheet
 * with rows, raises ExcelImportException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace PelteRa.Interop.Excel
{
    /// <summary>Reads sheets from an .xlsx workbook with the OpenXML SDK (no Excel install needed).</summary>
    public static class ExcelWorkbookReader
    {
        /// <summary>The first sheet of the workbook that has at least one row.</summary>
        public static ExcelSheet ReadFirstSheet(string path)
        {
            // Index 0 always exists, because ReadSheets throws instead of returning an empty list.
            return ReadSheets(path)[0];
        }

        /// <summary>Every sheet of the workbook that has at least one row, in workbook order.</summary>
        public static IReadOnlyList<ExcelSheet> ReadSheets(string path)
        {
            using SpreadsheetDocument document = SpreadsheetDocument.Open(path, false);
            WorkbookPart? workbookPart = document.WorkbookPart;
            List<Sheet> sheets = workbookPart?.Workbook?.Sheets?.Elements<Sheet>().ToList() ?? [];
            if (workbookPart is null || sheets.Count == 0)
                throw new ExcelImportException("The workbook has no sheets.");

            // May be null; shared-string cells then read as empty text.
            SharedStringTable? sharedStrings = workbookPart.SharedStringTablePart?.SharedStringTable;
            // Built once and reused for every sheet, since the styles part belongs to the
            // workbook.
            ExcelNumberFormats formats = new(workbookPart.WorkbookStylesPart);
            List<ExcelSheet> result = new(sheets.Count);
            for (int i = 0; i < sheets.Count; i++)
            {
                Sheet sheet = sheets[i];
                // Sheets without a relationship ID, or whose part is not a WorksheetPart, are
                // skipped.
                if (sheet.Id?.Value is not string id
                    || workbookPart.GetPartById(id) is not WorksheetPart worksheetPart)
                    continue;
                List<List<ExcelCell>> allRows = ReadRows(worksheetPart, sharedStrings, formats);
                if (allRows.Count == 0)
                    continue;
                IReadOnlyList<ExcelCell> headers = allRows[0];
                IReadOnlyList<IReadOnlyList<ExcelCell>> dataRows = allRows.Skip(1).ToList();
                // The fallback name uses the 1-based position in the full sheet list, so skipped
                // sheets still advance it.
                result.Add(new ExcelSheet(sheet.Name?.Value ?? $"Sheet{i + 1}", headers, dataRows));
            }
            if (result.Count == 0)
                throw new ExcelImportException("The workbook has no sheet with any rows.");
            return result;
        }

        private static List<List<ExcelCell>> ReadRows(WorksheetPart worksheetPart, SharedStringTable? sharedStrings, ExcelNumberFormats formats)
        {
            List<List<ExcelCell>> rows = [];
            SheetData? sheetData = worksheetPart.Worksheet.Elements<SheetData>().FirstOrDefault();
            if (sheetData is null)
                return rows;
            // Row indexes are not read, so rows omitted from the XML collapse and later rows move
            // up; a row element with no cells yields an empty list.
            foreach (Row row in sheetData.Elements<Row>())
            {
                List<ExcelCell> cells = [];
                foreach (Cell cell in row.Elements<Cell>())
                {
                    // Example: cells A1 then D1 give indexes 0 and 3, so two Empty cells are
                    // inserted before D1. A cell without a usable reference, or one whose index is
                    // behind the list, is simply appended.
                    int index = ColumnIndex(cell.CellReference?.Value);
                    if (index >= 0)
                    {
                        while (cells.Count < index)
                            cells.Add(ExcelCell.Empty);
                    }
                    cells.Add(ReadCell(cell, sharedStrings, formats));
                }
                rows.Add(cells);
            }
            return rows;
        }

        private static ExcelCell ReadCell(Cell cell, SharedStringTable? sharedStrings, ExcelNumberFormats formats)
        {
            string raw = cell.CellValue?.InnerText ?? string.Empty;
            CellValues? dataType = cell.DataType?.Value;
            if (dataType == CellValues.SharedString)
            {
                // A non-numeric index, a missing table or an out-of-range index all give null and
                // so empty text. ElementAtOrDefault walks the table from the start for every cell.
                SharedStringItem? item = int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index) && sharedStrings is not null
                    ? sharedStrings.Elements<SharedStringItem>().ElementAtOrDefault(index)
                    : null;
                string shared = item?.InnerText ?? string.Empty;
                return new ExcelCell(shared, Kind(shared, EExcelCellKind.Text), null, IsRichText(item));
            }
            if (dataType == CellValues.InlineString)
            {
                string inline = cell.InlineString?.InnerText ?? string.Empty;
                return new ExcelCell(inline, Kind(inline, EExcelCellKind.Text), null, IsRichText(cell.InlineString));
            }
            if (dataType == CellValues.Boolean)
                return new ExcelCell(raw == "1" ? bool.TrueString : bool.FalseString, EExcelCellKind.Boolean);
            if (dataType == CellValues.String || dataType == CellValues.Error)
                return new ExcelCell(raw, Kind(raw, EExcelCellKind.Text));
            // Values that don't parse as invariant doubles stay text; an empty value also ends up
            // here and becomes Empty.
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                return new ExcelCell(raw, Kind(raw, EExcelCellKind.Text));
            uint? styleIndex = cell.StyleIndex?.Value;
            // Date formats are checked before decimals, so date cells carry no decimal count.
            if (formats.IsDateFormat(styleIndex))
                return new ExcelCell(DateText(number), EExcelCellKind.Date);
            // The style's decimal count takes precedence; otherwise it comes from the stored text,
            // so "3.25" gives 2.
            int decimals = formats.DecimalPlaces(styleIndex) ?? DecimalsInText(raw);
            return new ExcelCell(raw, EExcelCellKind.Number, decimals);
        }

        private static EExcelCellKind Kind(string text, EExcelCellKind whenPresent) =>
            string.IsNullOrEmpty(text) ? EExcelCellKind.Empty : whenPresent;

        /// <summary>
        /// True when any run in the item has its own run properties; a string held in a single text
        /// element has no runs and gives false.
        /// </summary>
        private static bool IsRichText(OpenXmlElement? stringItem) =>
            stringItem is not null && stringItem.Elements<Run>().Any(r => r.RunProperties is not null);

        private static string DateText(double serial)
        {
            try
            {
                // A serial outside what FromOADate accepts throws ArgumentException and falls back
                // to the number's invariant text; a fractional serial such as 1.5 has a time part
                // and gets the longer format.
                DateTime date = DateTime.FromOADate(serial);
                return date.TimeOfDay == TimeSpan.Zero
                    ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    : date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            catch (ArgumentException)
            {
                return serial.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Counts digits after the first dot up to the first non-digit, so "1.50E-3" gives 2 and
        /// "12" gives 0.
        /// </summary>
        private static int DecimalsInText(string raw)
        {
            int decimalMark = raw.IndexOf('.');
            if (decimalMark < 0)
                return 0;

            int decimals = 0;

            for (int i = decimalMark + 1; i < raw.Length && char.IsDigit(raw[i]); i++)
                decimals++;

            return decimals;
        }

        /// <summary>Highest column number a worksheet can hold (XFD).</summary>
        private const int MAX_COLUMN_COUNT = 16384;

        /// <summary>Zero-based column for an A1-style reference; -1 when there is none or it lies past the last worksheet column.</summary>
        private static int ColumnIndex(string? cellReference)
        {
            if (string.IsNullOrEmpty(cellReference))
                return -1;
            // Letters form a base-26 number with no zero digit, in either case, stopping at the
            // first non-letter. Example: "AB12" gives 1*26+2 = 28, which is returned as 27; "1A"
            // has no leading letter and gives -1.
            int column = 0;
            bool anyLetter = false;
            foreach (char c in cellReference)
            {
                if (c >= 'A' && c <= 'Z')
                {
                    column = column * 26 + (c - 'A' + 1);
                    anyLetter = true;
                }
                else if (c >= 'a' && c <= 'z')
                {
                    column = column * 26 + (c - 'a' + 1);
                    anyLetter = true;
                }
                else
                {
                    break;
                }
                // Checking after each letter keeps long letter runs from overflowing; "XFD"
                // reaches exactly 16384, while "XFE" exceeds it and returns -1.
                if (column > MAX_COLUMN_COUNT)
                    return -1;
            }
            return anyLetter ? column - 1 : -1;
        }
    }

    /// <summary>
    /// Holds typed cells and plain-text copies side by side; the constructor builds the string
    /// views once from each cell's Text.
    /// </summary>
    public sealed class ExcelSheet
    {
        public string Name { get; }
        public IReadOnlyList<ExcelCell> HeaderCells { get; }
        public IReadOnlyList<IReadOnlyList<ExcelCell>> RowCells { get; }
        public IReadOnlyList<string> Headers { get; }
        public IReadOnlyList<IReadOnlyList<string>> Rows { get; }

        public ExcelSheet(string name, IReadOnlyList<ExcelCell> headers, IReadOnlyList<IReadOnlyList<ExcelCell>> rows)
        {
            Name = name;
            HeaderCells = headers;
            RowCells = rows;
            Headers = headers.Select(c => c.Text).ToList();
            // Each row keeps its own length; nothing pads it to the header width.
            Rows = rows.Select(row => (IReadOnlyList<string>)row.Select(c => c.Text).ToList()).ToList();
        }
    }

    public sealed class ExcelImportException : Exception
    {
        public ExcelImportException(string message) : base(message) { }
    }
}
