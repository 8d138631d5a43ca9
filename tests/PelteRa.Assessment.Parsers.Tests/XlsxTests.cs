/*
 * Checks the spreadsheet writers by reading their output back. XlsxCodec turns a JSON description
 * of sheets into a workbook and back. StyledXlsxWriter.Save writes styled cells, and the test
 * inspects their sheet names, fills and auto-filter with the Open XML SDK.
 */
using System.Text.Json.Nodes;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using static PelteRa.Assessment.Parsers.StyledXlsxWriter;
using Cell = PelteRa.Assessment.Parsers.StyledXlsxWriter.Cell;
using Sheet = PelteRa.Assessment.Parsers.StyledXlsxWriter.Sheet;

namespace PelteRa.Assessment.Parsers.Tests;

public class XlsxTests : TempDir
{
    [Fact]
    public void XlsxCodecWorkbookReadsBackWithItsCells()
    {
        const string json = """{"sheets":[{"name":"Parts","headers":["Ref","Qty"],"rows":[["R1",2],["C1",""]]},{"name":"Empty","headers":[],"rows":[]}]}""";
        string path = Path.Combine(Root, "parts.xlsx");
        XlsxCodec.Save(path, json);

        // Numbers are written as text, so 2 reads back as "2".
        Assert.Equal("""{"sheets":[{"name":"Parts","headers":["Ref","Qty"],"rows":[["R1","2"],["C1",""]]},{"name":"Empty","headers":[],"rows":[]}]}""",
            XlsxCodec.ToJson(path));
        // A header with two data rows gives 2, so header rows are not counted.
        Assert.Equal(2, XlsxCodec.RowCount(path));
    }

    [Fact]
    public void StyledWorkbookKeepsCellsStylesAndUniqueSheetNames()
    {
        string path = Path.Combine(Root, "trace.xlsx");
        Save(path, new[]
        {
            new Sheet("Req/Spec", new[] { "Id", "State" },
                new[] { new Cell[] { "REQ-1", new("Covered", ECellStyle.Good) }, new Cell[] { "REQ-2", new("GAP", ECellStyle.Bad) } }),
            new Sheet("req spec", new[] { "Id" }, Array.Empty<IReadOnlyList<Cell>>()),
        });

        var sheets = JsonNode.Parse(XlsxCodec.ToJson(path))!["sheets"]!.AsArray();
        // "Req/Spec" loses its slash to a space, and "req spec" then clashes with it when case is
        // ignored, so it gets " (2)".
        Assert.Equal(new[] { "Req Spec", "req spec (2)" }, sheets.Select(s => (string)s!["name"]!));
        Assert.Equal("""[["REQ-1","Covered"],["REQ-2","GAP"]]""", sheets[0]!["rows"]!.ToJsonString());

        using var doc = SpreadsheetDocument.Open(path, false);
        var wb = doc.WorkbookPart!;
        var first = (WorksheetPart)wb.GetPartById(wb.Workbook.Sheets!.Elements<DocumentFormat.OpenXml.Spreadsheet.Sheet>().First().Id!);
        // Cells come in document order, two per row: 0 and 1 are the header, 2 and 3 the REQ-1
        // row, and 4 and 5 the REQ-2 row.
        var cells = first.Worksheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.Cell>().ToList();
        var formats = wb.WorkbookStylesPart!.Stylesheet.CellFormats!.Elements<CellFormat>().ToList();
        var fills = wb.WorkbookStylesPart.Stylesheet.Fills!.Elements<Fill>().ToList();
        // Follows a cell's StyleIndex to its CellFormat, then that format's FillId to a fill's
        // foreground colour. A missing index at either step falls back to entry 0, and a fill
        // without a colour reads "none".
        string FillOf(int i) => fills[(int)(formats[(int)(cells[i].StyleIndex?.Value ?? 0)].FillId?.Value ?? 0)].PatternFill?.ForegroundColor?.Rgb?.Value ?? "none";
        // Header, plain, good and bad cells each carry their own fill.
        Assert.Equal(new[] { "FF042C53", "none", "FFEAF3DE", "FFFCEBEB" }, new[] { FillOf(0), FillOf(2), FillOf(3), FillOf(5) });
        // The auto-filter spans the header and both data rows across the two columns.
        Assert.Equal("A1:B3", first.Worksheet.Elements<AutoFilter>().Single().Reference!.Value);
    }
}
