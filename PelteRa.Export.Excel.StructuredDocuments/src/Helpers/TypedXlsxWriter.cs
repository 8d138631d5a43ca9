/*
 * Builds an xlsx workbook in a caller-supplied stream from one or more sheet descriptions. Write
 * creates the package and one shared stylesheet, whose cell-format positions the HEADER_STYLE and
 * DATE_STYLE constants point into. It then adds one worksheet part per sheet and names each
 * through UniqueSheetName, using a case-insensitive set shared across the whole workbook. Each
 * worksheet gets a frozen header row, optional fixed column widths, typed data cells and an
 * autofilter over headers and rows.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace PelteRa.Export.Excel.StructuredDocuments.Helpers;

/// <summary>
/// Writes a worksheet whose values carry real Excel cell types: numbers, booleans and
/// timestamps are numeric cells that sort, compare and filter correctly, while text cells
/// are explicitly typed text. All cells keep the common sheet layout: a filterable
/// header row with accented styling, frozen at the top, and explicit column widths.
/// </summary>
internal static class TypedXlsxWriter
{
    // Character set Excel forbids in worksheet names, per its own validation rules.
    private static readonly char[] INVALID_SHEET_CHARS = ['\\', '/', '?', '*', '[', ']', ':'];

    // Cell format 1 of the stylesheet: accent-filled, bold, contrast-font header cell.
    private const uint HEADER_STYLE = 1;

    // Cell format 2 of the stylesheet: a custom yyyy-mm-dd hh:mm date format.
    private const uint DATE_STYLE = 2;
    /// <summary>
    /// Custom number formats use IDs from 164 upward because lower IDs are reserved for Excel's
    /// built-in formats.
    /// </summary>
    private const uint DATE_NUMBER_FORMAT_ID = 164;

    // Column width clamps, in Excel character units.
    private const double MIN_COLUMN_WIDTH = 4.0;
    private const double MAX_COLUMN_WIDTH = 120.0;
    /// <summary>
    /// Excel caps sheet names at 31 characters.
    /// </summary>
    private const int MAX_SHEET_NAME_LENGTH = 31;

    public static void Write(Stream stream, XlsxSheetContent sheet)
    {
        Write(stream, [sheet]);
    }

    public static void Write(Stream stream, IReadOnlyList<XlsxSheetContent> sheets)
    {
        // The package is completed when the document is disposed on leaving this method.
        using var document = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook);

        var workbookPart = document.AddWorkbookPart();
        workbookPart.Workbook = new Workbook();

        var stylesPart = workbookPart.AddNewPart<WorkbookStylesPart>();
        stylesPart.Stylesheet = BuildStylesheet();
        stylesPart.Stylesheet.Save();

        var sheetsRoot = workbookPart.Workbook.AppendChild(new Sheets());
        // Case-insensitive because Excel treats sheet names that way, so "Data" and "data" count
        // as duplicates.
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // This stays 1 after the loop only when the list was empty, which the fallback check below
        // relies on.
        uint sheetId = 1;
        foreach (var content in sheets)
        {
            var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
            worksheetPart.Worksheet = BuildWorksheet(content);
            sheetsRoot.AppendChild(new Sheet
            {
                Id = workbookPart.GetIdOfPart(worksheetPart),
                SheetId = sheetId,
                Name = UniqueSheetName(content.Name, usedNames)
            });
            sheetId++;
        }

        // Excel rejects a workbook without any sheet, so an empty export still gets one.
        if (sheetId == 1)
        {
            var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
            worksheetPart.Worksheet = new Worksheet(new SheetData());
            sheetsRoot.AppendChild(new Sheet
            {
                Id = workbookPart.GetIdOfPart(worksheetPart),
                SheetId = 1,
                Name = "Sheet1"
            });
        }

        workbookPart.Workbook.Save();
    }

    /// <summary>
    /// Converts a pixel width to Excel character units and clamps it to the allowed range. For
    /// example, 140 gives 140 / 7 - 0.71 = 19.29, while 14 gives 1.29, which is raised to 4.0.
    /// </summary>
    public static double ColumnWidthFromDip(double dip)
    {
        return Math.Clamp(dip / 7.0 - 0.71, MIN_COLUMN_WIDTH, MAX_COLUMN_WIDTH);
    }

    private static Worksheet BuildWorksheet(XlsxSheetContent sheet)
    {
        // Freezes the first row: the split sits below one row and the scrolling pane starts at A2.
        var worksheet = new Worksheet(
            new SheetViews(
                new SheetView
                {
                    WorkbookViewId = 0U,
                    Pane = new Pane
                    {
                        VerticalSplit = 1D,
                        TopLeftCell = "A2",
                        ActivePane = PaneValues.BottomLeft,
                        State = PaneStateValues.Frozen,
                    }
                }));

        // The worksheet schema requires Columns to come before SheetData, so it is appended first.
        // It is skipped when there are no widths because an empty Columns element is invalid.
        if (sheet.ColumnWidths.Count > 0)
        {
            var columns = new Columns();
            for (int i = 0; i < sheet.ColumnWidths.Count; i++)
            {
                // Min and Max are 1-based and equal, so width index 0 applies only to column A.
                columns.Append(new Column
                {
                    Min = (uint)(i + 1),
                    Max = (uint)(i + 1),
                    Width = sheet.ColumnWidths[i],
                    CustomWidth = true,
                });
            }
            worksheet.Append(columns);
        }

        var sheetData = new SheetData();
        // Rows and cells carry no explicit references, so Excel places them in sequence. A data
        // row shorter than the header row leaves its trailing columns empty.
        var headerRow = new Row();
        foreach (var header in sheet.Headers)
        {
            headerRow.Append(TextCell(header, HEADER_STYLE));
        }
        sheetData.Append(headerRow);

        foreach (var row in sheet.Rows)
        {
            var excelRow = new Row();
            foreach (var value in row)
            {
                excelRow.Append(MakeCell(value));
            }
            sheetData.Append(excelRow);
        }

        worksheet.Append(sheetData);

        // The filter range covers the header row plus every data row. For example, 3 headers and
        // 10 rows give A1:C11.
        if (sheet.Headers.Count > 0)
        {
            worksheet.Append(new AutoFilter { Reference = $"A1:{ColumnName(sheet.Headers.Count - 1)}{sheet.Rows.Count + 1}" });
        }
        return worksheet;
    }

    /// <summary>
    /// Kind must match the payload that is filled in, because the nullable Value accessors throw
    /// when they are empty.
    /// </summary>
    private static Cell MakeCell(XlsxValue value)
    {
        // Numbers and dates use the "R" round-trip format with the invariant culture, so the
        // separator is always a dot and the value reads back exactly. A date has no DataType and
        // is stored as an OLE Automation day serial, which DATE_STYLE displays as a timestamp. Any
        // other kind becomes text, with null written as an empty cell string.
        return value.Kind switch
        {
            EXlsxValueKind.Number => new Cell
            {
                DataType = CellValues.Number,
                CellValue = new CellValue(value.Number!.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture)),
            },
            EXlsxValueKind.Boolean => new Cell
            {
                DataType = CellValues.Boolean,
                CellValue = new CellValue(value.Boolean!.Value ? "1" : "0"),
            },
            EXlsxValueKind.Date => new Cell
            {
                StyleIndex = DATE_STYLE,
                CellValue = new CellValue(value.Date!.Value.ToOADate().ToString("R", System.Globalization.CultureInfo.InvariantCulture)),
            },
            _ => TextCell(value.Text ?? string.Empty, 0),
        };
    }

    /// <summary>
    /// Inline strings keep the text inside the cell instead of in a shared string table. Preserve
    /// keeps leading and trailing spaces. Style 0 is the default format, so it is left unset.
    /// </summary>
    private static Cell TextCell(string text, uint styleIndex)
    {
        var cell = new Cell
        {
            DataType = CellValues.InlineString,
            InlineString = new InlineString(new Text(text) { Space = SpaceProcessingModeValues.Preserve }),
        };
        if (styleIndex != 0)
        {
            cell.StyleIndex = styleIndex;
        }
        return cell;
    }

    /// <summary>
    /// Converts a zero-based index to letters in bijective base 26. For 0 the result is A. For 27,
    /// 27 % 26 = 1 gives B and 27 / 26 - 1 = 0 gives A, producing AB.
    /// </summary>
    private static string ColumnName(int index)
    {
        var name = string.Empty;
        var value = index;
        while (value >= 0)
        {
            name = (char)('A' + value % 26) + name;
            value = value / 26 - 1;
        }
        return name;
    }

    /// <summary>
    /// Replaces each forbidden character with a space, trims, falls back to "Sheet" and truncates
    /// to 31 characters. It then tries " (2)", " (3)" and so on until the name is new. The returned
    /// name is added to the set, so later calls avoid it.
    /// </summary>
    public static string UniqueSheetName(string name, HashSet<string> used)
    {
        foreach (var invalidChar in INVALID_SHEET_CHARS)
        {
            name = name.Replace(invalidChar, ' ');
        }
        name = name.Trim();
        if (name.Length == 0)
        {
            name = "Sheet";
        }
        if (name.Length > MAX_SHEET_NAME_LENGTH)
        {
            name = name.Substring(0, MAX_SHEET_NAME_LENGTH);
        }

        var candidate = name;
        var suffix = 2;
        while (!used.Add(candidate))
        {
            var ending = $" ({suffix})";
            // The base is shortened so the suffixed name still fits. A colliding 31-character name
            // becomes its first 27 characters plus " (2)".
            candidate = (name.Length + ending.Length > MAX_SHEET_NAME_LENGTH
                ? name.Substring(0, MAX_SHEET_NAME_LENGTH - ending.Length)
                : name) + ending;
            suffix++;
        }
        return candidate;
    }

    // The header row uses the accent scheme: dark blue fill with light bold text.
    private static Stylesheet BuildStylesheet()
    {
        // Fills 0 and 1 are the entries Excel reserves (none and gray125), so the header fill sits
        // at index 2. The order of the cell formats must match HEADER_STYLE = 1 and DATE_STYLE =
        // 2.
        return new Stylesheet(
            new NumberingFormats(
                new NumberingFormat
                {
                    NumberFormatId = DATE_NUMBER_FORMAT_ID,
                    FormatCode = "yyyy\\-mm\\-dd hh:mm",
                })
            { Count = 1U },
            new Fonts(
                new Font(),
                new Font(
                    new Bold(),
                    new Color { Rgb = "FFE6F1FB" }))
            { Count = 2U },
            new Fills(
                new Fill(new PatternFill { PatternType = PatternValues.None }),
                new Fill(new PatternFill { PatternType = PatternValues.Gray125 }),
                new Fill(
                    new PatternFill(new ForegroundColor { Rgb = "FF042C53" })
                    {
                        PatternType = PatternValues.Solid,
                    }))
            { Count = 3U },
            new Borders(new Border())
            { Count = 1U },
            new CellFormats(
                new CellFormat(),
                new CellFormat
                {
                    FillId = 2U,
                    FontId = 1U,
                    ApplyFill = true,
                    ApplyFont = true,
                },
                new CellFormat
                {
                    NumberFormatId = DATE_NUMBER_FORMAT_ID,
                    ApplyNumberFormat = true,
                })
            { Count = 3U });
    }
}
