/*
 * Exports a structured document to PDF with StructuredDocumentPdfExport.ToBytes and checks the
 * pages with PdfPig. The constructor creates a project in a temporary folder and adds a Brake_Spec
 * document with selection, rich-text and date attributes. It then adds two headings, each followed
 * by a requirement, through Row and Rich. Context supplies the columns, an approved lifecycle and
 * a baseline, and each test varies the options with initialisers and with-expressions. The tests
 * check cover, contents, page size, layout, watermark, fonts and images through Words, Font and
 * AssertInOrder.
 */
using PelteRa.Export.Pdf.StructuredDocuments;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Common.RichText;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Items;
using PelteRa.Models.Projects;
using PelteRa.Models.Services.Projects;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Utilities.DotNet.Services;
using Spec = PelteRa.Models.Components.StructuredDocuments.StructuredDocumentSchemaBuilder.AttributeSpec;

namespace PelteRa.Export.Pdf.StructuredDocuments.Tests;

/// <summary>
/// A structured document exported to PDF through StructuredDocumentPdfExport.
/// </summary>
public sealed class StructuredDocumentPdfExportTests : IDisposable
{
    // A 1x1 PNG.
    private const string PNG = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==";

    private readonly string m_dir = Directory.CreateTempSubdirectory("peltera-pdf-").FullName;
    private readonly IProject m_project;
    private readonly IStructuredDocument m_document;

    public StructuredDocumentPdfExportTests()
    {
        m_project = ServiceProvider.GetGlobalService<IProjectManager>().NewProject(Path.Combine(m_dir, "P" + IProject.FILE_EXTENSION), true)!;
        // The underscore in the file name shows up on the cover as a space.
        m_document = (IStructuredDocument)m_project.CreateFile("Brake_Spec", IFile.EFileType.StructuredDocument).Document!;
        IStructuredDocumentItemType type = StructuredDocumentSchemaBuilder.AddItemType(m_document, "Row",
            new Spec("Type", EAttributeDataType.Selection, new[] { "Heading", "Requirement" }),
            new Spec("Text", EAttributeDataType.RichText), new Spec("Status", EAttributeDataType.Selection, new[] { "Open", "Closed" }),
            new Spec("Due", EAttributeDataType.DateTime));
        // Braking is a level-1 heading and Lighting a level-2 heading. Only the first requirement
        // carries bold text, a list, a table, an image, a Closed status and a due date.
        Row(type, "Heading", 1, Rich("Braking"));
        Row(type, "Requirement", 2, Rich("The car shall stop", bold: true, list: true, table: true, image: true), "Closed", new DateTime(2025, 3, 4));
        Row(type, "Heading", 2, Rich("Lighting"));
        Row(type, "Requirement", 2, Rich("Lamps shall be lit"), "Open");
    }

    public void Dispose()
    {
        m_project.Dispose();
        Directory.Delete(m_dir, true);
    }

    // Cover (approval, baseline), contents, then the rows with rich text (bold, list, table,
    // image), selection and date values under their headings, on the chosen page size.
    [Theory]
    [InlineData(EPdfPageSize.A4, EPdfOrientation.Portrait, EPdfLayout.Table, 595, 842)]
    [InlineData(EPdfPageSize.Letter, EPdfOrientation.Landscape, EPdfLayout.Report, 792, 612)]
    public void DocumentIsExportedWithCoverHeadingsAndValuesInOrder(EPdfPageSize size, EPdfOrientation orientation, EPdfLayout layout, int width, int height)
    {
        // Expected sizes are in PDF points: A4 portrait is 595 × 842 and US Letter landscape 792 ×
        // 612.
        PdfExportContext context = Context(new PdfExportOptions { PageSize = size, Orientation = orientation, Layout = layout });

        using PdfDocument pdf = PdfDocument.Open(StructuredDocumentPdfExport.ToBytes(context));

        // Page 1 is the cover, page 2 the contents beginning with the first heading, and the last
        // page holds the rows.
        string cover = Words(pdf.GetPage(1));
        Assert.Contains("Brake Spec", cover);
        Assert.Contains("Approved, signed by Ann (Reviewer, 2025-05-06)", cover);
        Assert.Contains("Baseline v1 (2025-04-01)", cover);
        Assert.StartsWith("Contents Braking", Words(pdf.GetPage(2)));
        Page content = pdf.GetPage(pdf.NumberOfPages);
        Assert.Equal((width, height), ((int)Math.Round(content.Width), (int)Math.Round(content.Height)));
        string text = Words(content);
        // Values appear in item order, with each row's status and date after its text.
        AssertInOrder(text, "Braking", "The car shall stop", "Closed", "2025-03-04", "Lighting", "Lamps shall be lit", "Open");
        Assert.Contains("• Bullet point", text);
        Assert.Contains("Cell A", text);
        // Arial is set in DejaVu Sans where it is missing, bold where the rich text says so.
        Assert.EndsWith("+DejaVu Sans,Bold", Font(content, "stop"));
        Assert.EndsWith("+DejaVu Sans", Font(content, "Lamps"));
        // The one-pixel image of the first requirement is the page's only image.
        Assert.Single(content.GetImages());
    }

    // Automatic layout: a rich-text column holding half the width or more gives the report
    // (labelled values, no header row, portrait); otherwise a table that turns landscape only
    // when its columns overflow the portrait width.
    [Theory]
    [InlineData(300, 80, false, 595)]
    [InlineData(100, 500, true, 842)]
    public void AutomaticLayoutFollowsTheColumnWidths(double textWidth, double statusWidth, bool table, int pageWidth)
    {
        // Cover and contents are off, so page 1 is the first content page, and these two columns
        // replace the default three.
        PdfExportContext context = Context(new PdfExportOptions { Orientation = EPdfOrientation.Automatic, Layout = EPdfLayout.Automatic, IncludeCover = false, IncludeTableOfContents = false })
            with { Columns = new IAttributesExportConfiguration[]
            {
                new AttributesExportConfiguration("Text", textWidth, EAttributeDataType.RichText),
                new AttributesExportConfiguration("Status", statusWidth, EAttributeDataType.Selection),
            } };

        using PdfDocument pdf = PdfDocument.Open(StructuredDocumentPdfExport.ToBytes(context));

        Page page = pdf.GetPage(1);
        // In the first case Text takes 300 of 380 points, at least half, so the report layout
        // keeps portrait width 595. In the second case 100 + 500 = 600 points overflow the
        // portrait width, so the table turns landscape and is 842 wide.
        Assert.Equal(pageWidth, (int)Math.Round(page.Width));
        // A table shows the header row "Text Status", while the report writes each label before
        // its value, as in "Status Closed".
        Assert.Equal(table, Words(page).Contains("Text Status"));
        Assert.Equal(!table, Words(page).Contains("Status Closed"));
    }

    // The running header carries a watermark for unapproved documents only: "IN REVIEW" for
    // that state, "DRAFT" for any other, none once approved or when the option is off.
    [Theory]
    [InlineData("In review", false, true, "IN REVIEW")]
    [InlineData("Draft", false, true, "DRAFT")]
    [InlineData("Draft", false, false, null)]
    [InlineData("Approved", true, true, null)]
    public void WatermarkMarksUnapprovedDocuments(string state, bool approved, bool watermark, string? expected)
    {
        // The lifecycle replaces the approved default with the given state and an empty approval
        // list.
        PdfExportContext context = Context(new PdfExportOptions { IncludeCover = false, IncludeTableOfContents = false, WatermarkWhenNotApproved = watermark })
            with { Lifecycle = new PdfLifecycleInfo(state, approved, []) };

        using PdfDocument pdf = PdfDocument.Open(StructuredDocumentPdfExport.ToBytes(context));

        // The watermark is the only 72 pt text; the state label in the footer is small.
        string large = string.Join(" ", pdf.GetPage(1).GetWords().Where(w => w.Letters[0].PointSize > 50).Select(w => w.Text));
        // With no watermark no word passes the 50 pt threshold, so the joined text is empty.
        Assert.Equal(expected ?? string.Empty, large);
    }

    // A rich-text cell spanning more columns than its table has is clamped to the table's edge
    // instead of failing the whole export.
    [Fact]
    public void OversizedColumnSpanIsClampedToTheTable()
    {
        // Rich puts the paragraph first, so Blocks[1] is the one-column table.
        RichTextSection text = Rich("Spanning", table: true);
        RichTextTableCell cell = ((RichTextTable)text.Blocks[1]).Rows[0].Cells[0];
        // A span of 2 in a table with a single column runs past its edge.
        cell.ColumnSpan = 2;
        // The last item is the Lamps requirement, whose text is replaced here.
        Value<IRichTextAttributeValue>(m_document.Items.Last(), "Text").Value = text;

        using PdfDocument pdf = PdfDocument.Open(StructuredDocumentPdfExport.ToBytes(Context(new PdfExportOptions { IncludeCover = false, IncludeTableOfContents = false })));

        // The cell text is searched across every page.
        Assert.Contains("Cell A", string.Join(" ", pdf.GetPages().Select(Words)));
    }

    // A row too tall for a later column band only still has that band's values printed, on the
    // page rather than run off a row taller than the page.
    [Fact]
    public void RowTallInALaterBandOnlyKeepsItsValues()
    {
        // Five rich-text columns of 200 points each are wider than a portrait A4 page.
        IStructuredDocumentItemType type = StructuredDocumentSchemaBuilder.AddItemType(m_document, "Wide",
            "ABCDE".Select(c => new Spec(c.ToString(), EAttributeDataType.RichText)).ToArray());
        IStructuredDocumentItem item = m_document.CreateItem(type);
        m_document.AddItem(item);
        Value<IRichTextAttributeValue>(item, "A").Value = Rich("Short");
        // Column E holds over 1500 words, far more than one page holds, and ends with the word
        // Finale, which must still be printed.
        Value<IRichTextAttributeValue>(item, "E").Value = Rich("Lengthy " + string.Join(" ", Enumerable.Repeat("words", 1500)) + " Finale");
        PdfExportContext context = Context(new PdfExportOptions { Layout = EPdfLayout.Table, Orientation = EPdfOrientation.Portrait, IncludeCover = false, IncludeTableOfContents = false })
            with { Items = [item], Columns = "ABCDE".Select(c => (IAttributesExportConfiguration)new AttributesExportConfiguration(c.ToString(), 200, EAttributeDataType.RichText)).ToArray() };

        using PdfDocument pdf = PdfDocument.Open(StructuredDocumentPdfExport.ToBytes(context));

        Assert.Contains("Short", Words(pdf.GetPage(1)));
        // Finale has to sit within the 842-point page height rather than below it.
        Assert.InRange(pdf.GetPages().SelectMany(p => p.GetWords()).Single(w => w.Text == "Finale").BoundingBox.Bottom, 0, 842);
    }

    /// <summary>
    /// Returns the font of the first letter of the first matching word, and throws if the word is
    /// absent.
    /// </summary>
    private static string Font(Page page, string word) => page.GetWords().First(w => w.Text == word).Letters[0].FontName;

    private static string Words(Page page) => string.Join(" ", page.GetWords().Select(w => w.Text));

    /// <summary>
    /// The default context has three columns, project P, an approved lifecycle with one reviewer's
    /// approval, and baseline v1.
    /// </summary>
    private PdfExportContext Context(PdfExportOptions options) => new()
    {
        Document = m_document,
        Columns = new IAttributesExportConfiguration[]
        {
            new AttributesExportConfiguration("Text", 300, EAttributeDataType.RichText),
            new AttributesExportConfiguration("Status", 80, EAttributeDataType.Selection),
            new AttributesExportConfiguration("Due", 80, EAttributeDataType.DateTime),
        },
        ProjectName = "P",
        Lifecycle = new PdfLifecycleInfo("Approved", true, new[] { new PdfApprovalInfo("Reviewer", "Ann", new DateTimeOffset(new DateTime(2025, 5, 6, 12, 0, 0))) }),
        Baseline = new PdfBaselineInfo("v1", new DateTimeOffset(new DateTime(2025, 4, 1, 12, 0, 0))),
        Options = options,
    };

    private static void AssertInOrder(string text, params string[] parts)
    {
        // Each part is searched from the end of the previous match with ordinal comparison, so
        // parts must appear in the given order without overlapping. A miss reports the position
        // and the whole text.
        int at = 0;
        foreach (string part in parts)
        {
            int found = text.IndexOf(part, at, StringComparison.Ordinal);
            Assert.True(found >= 0, $"'{part}' not found after position {at} in: {text}");
            at = found + part.Length;
        }
    }

    /// <summary>
    /// Creates and adds an item, then sets its outline level, its Type choice and its text. Status
    /// and due date are set only when given, so otherwise those attributes stay unset.
    /// </summary>
    private void Row(IStructuredDocumentItemType type, string kind, int level, RichTextSection text, string? status = null, DateTime? due = null)
    {
        IStructuredDocumentItem item = m_document.CreateItem(type);
        m_document.AddItem(item);
        item.Level = level;
        Select(item, "Type", kind);
        Value<IRichTextAttributeValue>(item, "Text").Value = text;
        if (status != null)
        {
            Select(item, "Status", status);
        }
        if (due != null)
        {
            Value<IDateTimeAttributeValue>(item, "Due").Value = due.Value;
        }
    }

    /// <summary>
    /// Builds a section whose first block is always a paragraph with one run of the text. As asked,
    /// it then adds a bulleted list, a one-column table with the cell "Cell A", and a paragraph
    /// holding the PNG image.
    /// </summary>
    private static RichTextSection Rich(string text, bool bold = false, bool list = false, bool table = false, bool image = false)
    {
        var section = new RichTextSection();
        section.Blocks.Add(Paragraph(new RichTextRun(text) { Bold = bold }));
        if (list)
        {
            var bullets = new RichTextList { ListType = ERichTextListType.Bullet };
            var entry = new RichTextListItem();
            entry.Blocks.Add(Paragraph(new RichTextRun("Bullet point")));
            bullets.Items.Add(entry);
            section.Blocks.Add(bullets);
        }
        if (table)
        {
            var grid = new RichTextTable();
            grid.Columns.Add(new RichTextTableColumn());
            var row = new RichTextTableRow();
            var cell = new RichTextTableCell();
            cell.Blocks.Add(Paragraph(new RichTextRun("Cell A")));
            row.Cells.Add(cell);
            grid.Rows.Add(row);
            section.Blocks.Add(grid);
        }
        if (image)
        {
            section.Blocks.Add(Paragraph(new RichTextImage(Convert.FromBase64String(PNG), 1, 1)));
        }
        return section;
    }

    /// <summary>
    /// Wraps a single piece of flow content in its own paragraph.
    /// </summary>
    private static RichTextParagraph Paragraph(IRichTextFlowContent content)
    {
        var paragraph = new RichTextParagraph();
        paragraph.Contents.Add(content);
        return paragraph;
    }

    /// <summary>
    /// Sets a selection attribute to the choice with exactly that name; Single throws if no choice,
    /// or more than one, has it.
    /// </summary>
    private static void Select(IStructuredDocumentItem item, string name, string choice)
    {
        var value = Value<ISelectionAttributeValue>(item, name);
        value.Value = value.Definition.CreateValue(value.Definition.DatatypeConfig.AvailableChoices.Single(c => c.Name == choice));
    }

    /// <summary>
    /// Single throws unless exactly one value of this type has the name.
    /// </summary>
    private static T Value<T>(IStructuredDocumentItem item, string name) where T : IAttributeValue =>
        item.AttributeValues.OfType<T>().Single(v => v.Name == name);
}
