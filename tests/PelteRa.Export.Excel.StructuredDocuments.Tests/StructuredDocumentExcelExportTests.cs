/*
 * Exports a structured document to Excel and checks the workbook with the Open XML SDK. The
 * constructor creates a project in a temporary folder through the global IProjectManager and adds
 * a document with one item type. That type holds plain text, integer, real, boolean, date,
 * selection, rich-text and two computed attributes. The first item is filled fully and the second
 * gets only its Id; Dispose closes the project before deleting the folder. The tests pick columns
 * by name through Columns, read rows back with Rows and Text, and compare cell text, data types
 * and style.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Common.RichText;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Items;
using PelteRa.Models.Projects;
using PelteRa.Models.Services.Projects;
using Utilities.DotNet.Services;
using Spec = PelteRa.Models.Components.StructuredDocuments.StructuredDocumentSchemaBuilder.AttributeSpec;

namespace PelteRa.Export.Excel.StructuredDocuments.Tests;

/// <summary>
/// A structured document exported to an Excel workbook through StructuredDocumentExcelExport.
/// </summary>
public sealed class StructuredDocumentExcelExportTests : IDisposable
{
    private readonly string m_dir = Directory.CreateTempSubdirectory("peltera-xlsx-").FullName;
    private readonly IProject m_project;
    private readonly IStructuredDocument m_document;
    private readonly IStructuredDocumentItem m_first;

    public StructuredDocumentExcelExportTests()
    {
        m_project = ServiceProvider.GetGlobalService<IProjectManager>().NewProject(Path.Combine(m_dir, "P" + IProject.FILE_EXTENSION), true)!;
        m_document = (IStructuredDocument)m_project.CreateFile("Spec", IFile.EFileType.StructuredDocument).Document!;
        // Total and Ratio are computed from Count and Weight; for the first item they give 4 × 2.5
        // = 10 and 2.5 / 4 = 0.625.
        IStructuredDocumentItemType type = StructuredDocumentSchemaBuilder.AddItemType(m_document, "Row",
            new Spec("Id", EAttributeDataType.PlainText), new Spec("Count", EAttributeDataType.Integer),
            new Spec("Weight", EAttributeDataType.Real), new Spec("Done", EAttributeDataType.Boolean),
            new Spec("Due", EAttributeDataType.DateTime), new Spec("State", EAttributeDataType.Selection, new[] { "Open", "Closed" }),
            new Spec("Body", EAttributeDataType.RichText), new Spec("Total", EAttributeDataType.Computed, Expression: "[Count] * [Weight]"),
            new Spec("Ratio", EAttributeDataType.Computed, Expression: "[Weight] / [Count]"));
        m_first = m_document.CreateItem(type);
        m_document.AddItem(m_first);
        Value<IPlainTextAttributeValue>(m_first, "Id").Value = "REQ-1";
        Value<IIntegerAttributeValue>(m_first, "Count").Value = 4;
        Value<IRealAttributeValue>(m_first, "Weight").Value = 2.5;
        Value<IBooleanAttributeValue>(m_first, "Done").Value = true;
        Value<IDateTimeAttributeValue>(m_first, "Due").Value = new DateTime(2025, 3, 4, 12, 30, 0, DateTimeKind.Local);
        var state = Value<ISelectionAttributeValue>(m_first, "State");
        // A selection value is built by the attribute's definition from one of its declared
        // choices, picked by name.
        state.Value = state.Definition.CreateValue(state.Definition.DatatypeConfig.AvailableChoices.Single(c => c.Name == "Closed"));
        // Body is a section with one paragraph holding a single bold run.
        var paragraph = new RichTextParagraph();
        paragraph.Contents.Add(new RichTextRun("Stop safely") { Bold = true });
        var body = new RichTextSection();
        body.Blocks.Add(paragraph);
        Value<IRichTextAttributeValue>(m_first, "Body").Value = body;
        IStructuredDocumentItem second = m_document.CreateItem(type);
        m_document.AddItem(second);
        // Every other attribute of the second item stays unset, which the last data row checks.
        Value<IPlainTextAttributeValue>(second, "Id").Value = "REQ-2";
    }

    public void Dispose()
    {
        m_project.Dispose();
        Directory.Delete(m_dir, true);
    }

    // One row per item under a header of the chosen columns, each cell typed by its attribute.
    // The second item's unset date and its computed ratio (division by zero) give empty cells, as
    // does a column no item has.
    [Fact]
    public void WorkbookHoldsOneTypedRowPerItemInTheChosenColumns()
    {
        // "Missing" names no attribute of the item type, so its column stays empty, and "Spec"
        // becomes the sheet name.
        var configuration = new StructuredDocumentExportConfiguration(m_document,
            Columns("Id", "Count", "Done", "Due", "State", "Body", "Total", "Ratio", "Missing"), "Spec");

        string path = Path.Combine(m_dir, "Spec.xlsx");
        StructuredDocumentExcelExport.SaveAs(path, configuration);

        using SpreadsheetDocument workbook = SpreadsheetDocument.Open(path, false);
        Assert.Equal("Spec", workbook.WorkbookPart!.Workbook.Descendants<Sheet>().Single().Name!.Value);
        // Rows of the first sheet in the workbook's sheet order.
        Row[] rows = Rows(workbook, 0);
        // A new document starts with one item of its own, before the two added here.
        Assert.Equal(4, rows.Length);
        Assert.Equal(new[] { "Id", "Count", "Done", "Due", "State", "Body", "Total", "Ratio", "Missing" }, rows[0].Elements<Cell>().Select(Text));
        // rows[1] is the document's own first item, so rows[2] is the first item added in the
        // constructor.
        Cell[] first = rows[2].Elements<Cell>().ToArray();
        // Done is written as 1 and Due as the date's OLE Automation number in round-trip format.
        // Body becomes its plain text, and Weight is not among the chosen columns.
        Assert.Equal(new[] { "REQ-1", "4", "1", new DateTime(2025, 3, 4, 12, 30, 0).ToOADate().ToString("R", System.Globalization.CultureInfo.InvariantCulture), "Closed", "Stop safely", "10", "0.625", "" },
                     first.Select(Text));
        // Count is a number cell, Done a boolean, Due a number with style index 2, and State an
        // inline string.
        Assert.Equal(CellValues.Number, first[1].DataType!.Value);
        Assert.Equal(CellValues.Boolean, first[2].DataType!.Value);
        Assert.Equal(2U, first[3].StyleIndex!.Value);
        Assert.Equal(CellValues.InlineString, first[4].DataType!.Value);
        // The second item reads Count 0, Done 0, no date, Open as its selection, an empty body,
        // Total 0 and an empty Ratio.
        Assert.Equal(new[] { "REQ-2", "0", "0", "", "Open", "", "0", "", "" }, rows[3].Elements<Cell>().Select(Text));
    }

    // Sheet names lose the characters Excel forbids, are cut to 31 characters, never stay empty,
    // and repeated names (ignoring case) are numbered; an empty item list still writes the header.
    [Fact]
    public void SheetsGetValidDistinctNames()
    {
        // Only the second configuration is given an item list, and that list is empty.
        IReadOnlyList<IStructuredDocumentItem> none = [];
        // ToBytes writes each configuration as its own sheet of one workbook held in memory.
        byte[] bytes = StructuredDocumentExcelExport.ToBytes(new[]
        {
            new StructuredDocumentExportConfiguration(m_document, Columns("Id"), "Req/Spec"),
            new StructuredDocumentExportConfiguration(m_document, Columns("Id"), "req spec", none),
            new StructuredDocumentExportConfiguration(m_document, Columns("Id"), "[]"),
            new StructuredDocumentExportConfiguration(m_document, Columns("Id"), new string('x', 40)),
        });

        using SpreadsheetDocument workbook = SpreadsheetDocument.Open(new MemoryStream(bytes), false);
        // "[]" loses both of its characters and becomes Sheet, and the forty x's are cut to 31.
        Assert.Equal(new[] { "Req Spec", "req spec (2)", "Sheet", new string('x', 31) },
                     workbook.WorkbookPart!.Workbook.Descendants<Sheet>().Select(s => s.Name!.Value));
        // The second sheet, exported with no items, holds only its header row.
        Assert.Single(Rows(workbook, 1));
    }

    /// <summary>
    /// Each column is an attribute configuration with that name and width 75.
    /// </summary>
    private static IReadOnlyList<IAttributesExportConfiguration> Columns(params string[] names) =>
        names.Select(n => (IAttributesExportConfiguration)new AttributesExportConfiguration(n, 75)).ToList();

    /// <summary>
    /// Finds the worksheet part whose relationship id matches the sheet at the given position, then
    /// lists that part's rows.
    /// </summary>
    private static Row[] Rows(SpreadsheetDocument workbook, int sheet) =>
        workbook.WorkbookPart!.WorksheetParts
            .Single(p => workbook.WorkbookPart.GetIdOfPart(p) == workbook.WorkbookPart.Workbook.Descendants<Sheet>().ElementAt(sheet).Id!.Value)
            .Worksheet.Descendants<Row>().ToArray();

    /// <summary>
    /// An inline string is read first, then a stored cell value; a cell with neither reads as
    /// empty.
    /// </summary>
    private static string Text(Cell cell) => cell.InlineString?.InnerText ?? cell.CellValue?.Text ?? string.Empty;

    /// <summary>
    /// Single throws if the item has none, or more than one, of this value type with this name.
    /// </summary>
    private static T Value<T>(IStructuredDocumentItem item, string name) where T : IAttributeValue =>
        item.AttributeValues.OfType<T>().Single(v => v.Name == name);
}
