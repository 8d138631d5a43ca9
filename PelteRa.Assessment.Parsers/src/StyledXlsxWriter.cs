/*
 * Builds an .xlsx package from a list of sheet descriptions. One shared stylesheet is written
 * first, then each sheet becomes its own worksheet part with a frozen header row, optional fixed
 * column widths, inline-string cells and an autofilter over the header and data range. Each cell
 * carries its style as an enum value, which is mapped to a stylesheet format index, so those
 * indices must match the order of the CellFormats built in the stylesheet. Sheet names are cleaned
 * and deduplicated through a set shared across one write, and a blank sheet is added when none are
 * given so the file still opens.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace PelteRa.Assessment.Parsers;

// Writes one or more worksheets as a single, styled .xlsx, using the default transitional
// namespace and typed objects.
public static class StyledXlsxWriter
{
    /// <summary>
    /// StyleIndex maps these to cell formats; None writes no style index, so the cell uses default
    /// format 0.
    /// </summary>
    public enum ECellStyle
    {
        None = 0,
        Good = 1,
        Bad = 2,
        Warning = 3
    }

    /// <summary>
    /// Text is always written as an inline string, so numeric text stays text in the sheet. The
    /// implicit conversion lets plain strings fill a row with the None style.
    /// </summary>
    public readonly record struct Cell( string Text, ECellStyle Style = ECellStyle.None )
    {
        public static implicit operator Cell( string text ) => new Cell( text );
    }

    /// <summary>
    /// Rows need not match the header count, since each row writes exactly the cells it holds.
    /// ColumnWidths apply to the leading columns in order, and a null or empty list leaves default
    /// widths.
    /// </summary>
    public sealed record Sheet( string Name , IReadOnlyList<string> Headers , IReadOnlyList<IReadOnlyList<Cell>> Rows , IReadOnlyList<double>? ColumnWidths = null );

    // cell style indices into the stylesheet below -- keep these two in lockstep
    private const uint HEADER_STYLE = 1;
    /// <summary>
    /// Each value is a position in CellFormats: 1 header, 2 good, 3 bad, 4 warning, with 0 as the
    /// default format.
    /// </summary>
    private const uint GOOD_STYLE = 2;
    private const uint BAD_STYLE = 3;
    private const uint WARNING_STYLE = 4;

    public static void Save(string path, IReadOnlyList<Sheet> sheets)
    {
        // FileMode.Create overwrites any existing file at the path.
        using var stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite);
        Write(stream, sheets);
    }

    private static void Write(Stream stream, IReadOnlyList<Sheet> sheets)
    {
        using var document = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook);
        var workbook = document.AddWorkbookPart();
        workbook.Workbook = new Workbook();

        var stylesPart = workbook.AddNewPart<WorkbookStylesPart>();
        stylesPart.Stylesheet = BuildStylesheet();
        stylesPart.Stylesheet.Save();

        var sheetsElement = workbook.Workbook.AppendChild(new Sheets());
        uint sheetId = 1;
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var sheet in sheets)
        {
            var worksheetPart = workbook.AddNewPart<WorksheetPart>();
            // Freezes the first row: the pane splits below row 1 and scrolling starts at A2, so
            // the headers stay visible.
            var worksheet = new Worksheet(
                new SheetViews(new SheetView
                {
                    WorkbookViewId = 0,
                    Pane = new Pane { VerticalSplit = 1, TopLeftCell = "A2", ActivePane = PaneValues.BottomLeft, State = PaneStateValues.Frozen }
                })
            );

            // Columns must come before SheetData in the worksheet schema, which is why they are
            // appended first here.
            if (sheet.ColumnWidths is { Count: > 0 } widths)
            {
                var columns = new Columns();
                for (int i = 0; i < widths.Count; i++)
                {
                    // Zero-based width i covers only column i+1, so widths [12, 30] set column A
                    // to 12 and column B to 30.
                    columns.Append(new Column { Min = (uint)(i + 1), Max = (uint)(i + 1), Width = widths[i], CustomWidth = true });
                }
                worksheet.Append(columns);
            }

            var sheetData = new SheetData();
            // Rows and cells are written without explicit references, so their position comes from
            // their order.
            var headerRow = new Row();
            foreach (var header in sheet.Headers)
            {
                headerRow.Append(MakeCell(header, HEADER_STYLE));
            }
            sheetData.Append(headerRow);

            foreach (var row in sheet.Rows)
            {
                var dataRow = new Row();
                foreach (var cell in row)
                {
                    dataRow.Append(MakeCell(cell.Text, StyleIndex(cell.Style)));
                }
                sheetData.Append(dataRow);
            }
            worksheet.Append(sheetData);

            // The range spans the header row plus every data row, so 3 headers and 10 rows give
            // A1:C11. AutoFilter must follow SheetData in the schema.
            if (sheet.Headers.Count > 0)
            {
                worksheet.Append(new AutoFilter { Reference = $"A1:{ColumnName(sheet.Headers.Count - 1)}{sheet.Rows.Count + 1}" });
            }

            worksheetPart.Worksheet = worksheet;

            // Fully qualified because the nested Sheet record shadows the OpenXml type. SheetId
            // counts up from 1, one per sheet.
            sheetsElement.Append(new DocumentFormat.OpenXml.Spreadsheet.Sheet
            {
                Id = workbook.GetIdOfPart(worksheetPart),
                SheetId = sheetId,
                Name = UniqueSheetName(sheet.Name, usedNames),
            });
            sheetId++;
        }

        // A workbook with zero sheets is invalid to Excel even though SpreadsheetDocument.Create
        // succeeds -- guard against accidentally calling Save with no data.
        if (sheetId == 1)
        {
            var emptyPart = workbook.AddNewPart<WorksheetPart>();
            emptyPart.Worksheet = new Worksheet(new SheetData());
            sheetsElement.Append(new DocumentFormat.OpenXml.Spreadsheet.Sheet { Id = workbook.GetIdOfPart(emptyPart), SheetId = 1, Name = "Sheet1" });
        }

        workbook.Workbook.Save();
    }

    private static readonly char[] INVALID_SHEET_CHARS = [ '\\', '/', '?', '*', '[', ']', ':' ]; // Excel rejects these in sheet names

    /// <summary>
    /// Forbidden characters become spaces, the result is trimmed, an empty name falls back to
    /// "Sheet", and the name is cut to Excel's 31-character limit. Duplicates, compared
    /// case-insensitively, get " (2)", " (3)" and so on, with the base shortened so the total stays
    /// within 31: a repeated 31-character name becomes its first 27 characters plus " (2)".
    /// </summary>
    private static string UniqueSheetName(string name, HashSet<string> used)
    {
        foreach (char c in INVALID_SHEET_CHARS)
        {
            name = name.Replace(c, ' ');
        }
        name = name.Trim();
        if (name.Length == 0)
        {
            name = "Sheet";
        }
        if (name.Length > 31)
        {
            name = name[..31];
        }

        string unique = name;
        int suffix = 2;
        // Add both tests for a clash and records the name, so the returned name is reserved
        // against later sheets.
        while (!used.Add(unique))
        {
            string tail = $" ({suffix})";
            string baseName = name.Length + tail.Length > 31 ? name[..(31 - tail.Length)] : name;
            unique = baseName + tail;
            suffix++;
        }
        return unique;
    }

    private static DocumentFormat.OpenXml.Spreadsheet.Cell MakeCell(string text, uint styleIndex)
    {
        var cell = new DocumentFormat.OpenXml.Spreadsheet.Cell
        {
            DataType = CellValues.InlineString,
            InlineString = new InlineString(new Text(text) { Space = SpaceProcessingModeValues.Preserve }),
        };
        // Index 0 is the default format, so leaving the attribute off gives the same look.
        if (styleIndex != 0)
        {
            cell.StyleIndex = styleIndex;
        }
        return cell;
    }

    private static uint StyleIndex(ECellStyle style) => style switch
    {
        ECellStyle.Good => GOOD_STYLE,
        ECellStyle.Bad => BAD_STYLE,
        ECellStyle.Warning => WARNING_STYLE,
        _ => 0,
    };

    /// <summary>
    /// Converts a zero-based index to column letters: 0 gives A and 25 gives Z. For 27, 27 % 26 = 1
    /// gives B, then n = 27 / 26 - 1 = 0 gives A, so the result is AB.
    /// </summary>
    private static string ColumnName(int index)
    {
        var name = string.Empty;
        for (int n = index; n >= 0; n = n / 26 - 1)
        {
            name = (char)('A' + n % 26) + name;
        }
        return name;
    }

    /// <summary>
    /// Fonts, fills and formats are referenced by position. Fills 0 and 1 are the reserved None and
    /// Gray125 pair, so custom fills start at 2, and each Count matches its number of children.
    /// </summary>
    private static Stylesheet BuildStylesheet() => new(
        new Fonts(
            new Font(),
            new Font(new Bold(), new Color { Rgb = "FFE6F1FB" }),
            new Font(new Color { Rgb = "FF27500A" }),
            new Font(new Color { Rgb = "FF791F1F" }),
            new Font(new Color { Rgb = "FF633806" }))
        { Count = 5 },
        new Fills(
            new Fill(new PatternFill { PatternType = PatternValues.None }),
            new Fill(new PatternFill { PatternType = PatternValues.Gray125 }),
            SolidFill("042C53"), // header: navy, bold light text
            SolidFill("EAF3DE"), // good
            SolidFill("FCEBEB"), // bad
            SolidFill("FAEEDA"))  // warning
        { Count = 6 },
        new Borders(new Border())
        { Count = 1 },
        new CellFormats(
            new CellFormat(),
            new CellFormat { FillId = 2, FontId = 1, ApplyFill = true, ApplyFont = true },
            new CellFormat { FillId = 3, FontId = 2, ApplyFill = true, ApplyFont = true },
            new CellFormat { FillId = 4, FontId = 3, ApplyFill = true, ApplyFont = true },
            new CellFormat { FillId = 5, FontId = 4, ApplyFill = true, ApplyFont = true })
        { Count = 5 });

    /// <summary>
    /// Prefixes FF as the alpha byte to form a fully opaque ARGB value.
    /// </summary>
    private static Fill SolidFill(string rgb) => new(new PatternFill(new ForegroundColor { Rgb = "FF" + rgb }) { PatternType = PatternValues.Solid });
}
