/*
 * Integration tests for ExcelWorkbookReader that write a small real .xlsx with the Open XML SDK
 * and read it back. WriteWorkbook assembles a stylesheet, a shared string table and one worksheet
 * part per named sheet; the tests then check which sheets are kept, how header gaps are padded and
 * how each cell's text, kind and decimal places follow its number format.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace PelteRa.Interop.Excel.Tests;

public class ExcelWorkbookReaderTests : IDisposable
{
    /// <summary>
    /// One file per test instance, since xUnit builds a fresh instance for every test; Dispose
    /// deletes it.
    /// </summary>
    private readonly string m_path = Path.Combine(Path.GetTempPath(), "peltera-excel-" + Guid.NewGuid().ToString("N") + ".xlsx");

    public void Dispose() => File.Delete(m_path);

    // Style indices: 0 General, 1 "0.000", 2 built-in date 14, 3 "yyyy-mm-dd hh:mm", 4 "[Red]0.00", 5 built-in 4 (#,##0.00).
    private void WriteWorkbook(params (string Name, Row[] Rows)[] sheets)
    {
        using var doc = SpreadsheetDocument.Create(m_path, SpreadsheetDocumentType.Workbook);
        var wb = doc.AddWorkbookPart();
        wb.Workbook = new Workbook(new Sheets());
        // A format's position in CellFormats is the style index a cell uses; custom formats start
        // at id 164 because lower ids are the built-in ones, such as 14 and 4 here.
        wb.AddNewPart<WorkbookStylesPart>().Stylesheet = new Stylesheet(
            new NumberingFormats(
                new NumberingFormat { NumberFormatId = 164, FormatCode = "0.000" },
                new NumberingFormat { NumberFormatId = 165, FormatCode = "yyyy-mm-dd hh:mm" },
                new NumberingFormat { NumberFormatId = 166, FormatCode = "[Red]0.00" }),
            new Fonts(new Font()), new Fills(new Fill()), new Borders(new Border()),
            new CellFormats(new[] { 0u, 164u, 14u, 165u, 166u, 4u }.Select(id => new CellFormat { NumberFormatId = id })));
        // String 0 is plain; string 1 is two runs, the first bold, which the reader is expected to
        // join into one text and flag as rich.
        wb.AddNewPart<SharedStringTablePart>().SharedStringTable = new SharedStringTable(
            new SharedStringItem(new Text("Name")),
            new SharedStringItem(new Run(new RunProperties(new Bold()), new Text("Bold")), new Run(new Text(" rest"))));
        uint id = 1;
        foreach (var (name, rows) in sheets)
        {
            var ws = wb.AddNewPart<WorksheetPart>();
            ws.Worksheet = new Worksheet(new SheetData(rows));
            // Sheet ids count from 1 in argument order, and the relationship id ties each sheet
            // entry to its worksheet part.
            wb.Workbook.Sheets!.Append(new Sheet { Id = wb.GetIdOfPart(ws), SheetId = id++, Name = name });
        }
    }

    /// <summary>
    /// A null type leaves the value numeric and a null style means style 0, General.
    /// </summary>
    private static Cell C(string reference, string value, CellValues? type = null, uint? style = null) =>
        new() { CellReference = reference, CellValue = new CellValue(value), DataType = type, StyleIndex = style };

    [Fact]
    public void SheetsCellsNumbersAndDatesReadAsTheNumberFormatsSay()
    {
        WriteWorkbook(("Empty", Array.Empty<Row>()), ("Data", new[]
        {
            new Row(C("A1", "0", CellValues.SharedString), C("C1", "1", CellValues.SharedString)),
            new Row(C("A2", "2.5", style: 1), C("B2", "3.25"), C("C2", "45292", style: 2), C("D2", "45292.5", style: 3),
                    C("E2", "7", style: 4), C("F2", "1", CellValues.Boolean), C("G2", "12", style: 5)),
        }));

        // The row-less first sheet is skipped.
        ExcelSheet sheet = Assert.Single(ExcelWorkbookReader.ReadSheets(m_path));
        Assert.Equal("Data", sheet.Name);
        // C1 lands at its column, the gap at B1 padded with an empty cell.
        Assert.Equal(new[] { "Name", "", "Bold rest" }, sheet.Headers);
        Assert.Equal(new[] { false, false, true }, sheet.HeaderCells.Select(c => c.HasRichText));
        // Traced: A2 keeps the text 2.5 but reports 3 places from 0.000; B2 under General reports
        // the 2 digits it has; C2 and D2 read as dates, D2's .5 fraction giving noon; E2 and G2
        // report 2 places from their formats while the text stays unformatted; F2's 1 reads as
        // True.
        Assert.Equal(
            new (string, EExcelCellKind, int?)[]
            {
                ("2.5", EExcelCellKind.Number, 3), ("3.25", EExcelCellKind.Number, 2),
                ("2024-01-01", EExcelCellKind.Date, null), ("2024-01-01 12:00:00", EExcelCellKind.Date, null),
                // A bracketed colour is no date code.
                ("7", EExcelCellKind.Number, 2), ("True", EExcelCellKind.Boolean, null), ("12", EExcelCellKind.Number, 2),
            },
            sheet.RowCells[0].Select(c => (c.Text, c.Kind, c.DecimalPlaces)));
        // ReadFirstSheet skips the empty sheet the same way.
        Assert.Equal("Data", ExcelWorkbookReader.ReadFirstSheet(m_path).Name);
    }

    [Fact]
    public void AWorkbookWithoutRowsIsRefused()
    {
        WriteWorkbook(("Empty", Array.Empty<Row>()));
        // With no sheet holding a row, reading fails instead of returning an empty list.
        var ex = Assert.Throws<ExcelImportException>(() => ExcelWorkbookReader.ReadSheets(m_path));
        Assert.Contains("no sheet with any rows", ex.Message);
    }
}
