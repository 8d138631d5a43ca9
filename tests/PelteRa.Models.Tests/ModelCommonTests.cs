/*
 * Checks the shared model pieces against real projects on disk: row links between two documents
 * that must resolve both ways after a save and reopen, global and local path ids that locate rows,
 * and rich text that round-trips through XML. Each test instance works in a fresh temp directory
 * that Dispose removes. The static helpers open or create projects through the global project
 * manager, make structured documents, find them by file name, and append rows of a document's
 * first item type.
 */
using System.Xml.Linq;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Common.RichText;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Items;
using PelteRa.Models.Projects;
using PelteRa.Models.Services.Projects;
using Utilities.DotNet.Services;

namespace PelteRa.Models.Tests;

/// <summary>
/// The common model: links between documents, rich text and identification paths.
/// </summary>
public sealed class ModelCommonTests : IDisposable
{
    private readonly string m_dir = Directory.CreateTempSubdirectory("peltera-common-").FullName;

    /// <summary>
    /// Deletes the whole temp directory with every project made in it.
    /// </summary>
    public void Dispose() => Directory.Delete(m_dir, true);

    // A row linked to a row of another document; after saving both and opening the project
    // again the link resolves from the source row and shows as incoming on the target row.
    [Fact]
    public void RowLinkToAnotherDocumentResolvesBothWaysAfterReload()
    {
        string path = Path.Combine(m_dir, "P" + IProject.FILE_EXTENSION);
        // Only the unique ids leave the using block; the reloaded rows are found by them, since
        // the first project's objects belong to a disposed project.
        Guid sourceId, targetId;
        using (IProject project = NewProject(path, true))
        {
            IStructuredDocument source = NewDocument(project, "Source"), target = NewDocument(project, "Target");
            IStructuredDocumentItem from = AddRow(source), to = AddRow(target);
            (sourceId, targetId) = (from.UniqueId, to.UniqueId);

            // A row link needs a documents relation first: it is created from the source toward
            // the target's ReferenceId, and the row relation then points through it to the target
            // row's local id.
            var documentsRelation = source.CreateDocumentsRelation(source.Configuration.GetDefaultDocumentsRelationType(), target.ReferenceId);
            var relation = from.CreateOutgoingRelation(source.Configuration.GetDefaultElementsRelationType(), documentsRelation, LocalId.Build(to));
            // Both relations are added to their owners, and the target row resolves at once,
            // before anything is saved.
            source.AddOutgoingDocumentsRelation(documentsRelation);
            from.AddOutgoingRelation(relation);
            Assert.Same(to, relation.Target);
            // Both documents are saved, so each side of the link can be rebuilt from disk on
            // reopening.
            source.Save();
            target.Save();
        }

        using IProject reopened = NewProject(path, false);
        // Files are found by name, which includes the .strdoc extension.
        IStructuredDocument reSource = Document(reopened, "Source.strdoc"), reTarget = Document(reopened, "Target.strdoc");
        IStructuredDocumentItem reFrom = reSource.Items.Single(i => i.UniqueId == sourceId);
        IStructuredDocumentItem reTo = reTarget.Items.Single(i => i.UniqueId == targetId);
        // The single outgoing link must resolve to the reloaded row and document, and be the same
        // object as the single incoming relation on the target row, as must its documents relation
        // on the target document.
        IStructuredDocumentItemRelation link = Assert.Single(reFrom.OutgoingRelations);
        Assert.Same(reTo, link.Target);
        Assert.Same(reTarget, link.DocumentsRelation.Target);
        Assert.Same(link, Assert.Single(reTo.IncomingRelations));
        Assert.Same(link.DocumentsRelation, Assert.Single(reTarget.IncomingDocumentsRelations));
    }

    // A row is found again from its global and local paths; a path rooted in another document is
    // refused, and an untyped path component matches a typed one.
    [Fact]
    public void PathsLocateTheirRowAndForeignRootIsRefused()
    {
        using IProject project = NewProject(Path.Combine(m_dir, "P" + IProject.FILE_EXTENSION), true);
        // Doc gets two rows so the located row is not simply the first one; Other exists only to
        // refuse a path rooted elsewhere.
        IStructuredDocument document = NewDocument(project, "Doc"), other = NewDocument(project, "Other");
        AddRow(document);
        IStructuredDocumentItem row = AddRow(document);

        // The global id is rooted in the document's ReferenceId; parsing its text back must locate
        // the same row.
        GlobalId global = GlobalId.Build(row);
        Assert.Equal(document.ReferenceId, global.RootId);
        Assert.Same(row, document.Locate(new GlobalId(global.TextValue)));
        // A local id made from the bare unique id, with no type part, still finds the row.
        Assert.Same(row, document.Locate(new LocalId(row.UniqueId.ToString())));
        // Locating in a document that is not the path's root throws instead of returning nothing.
        Assert.Throws<ArgumentException>(() => other.Locate(global));

        // The traverser starts on the row's ReferenceId; after one MoveNext, which returns true,
        // CurrentComponent is null.
        var traverser = new PathIdTraverser(LocalId.Build(row));
        Assert.Equal(row.ReferenceId, traverser.CurrentComponent);
        Assert.True(traverser.MoveNext());
        Assert.Null(traverser.CurrentComponent);
        // An empty local id is a format error.
        Assert.Throws<FormatException>(() => new LocalId(""));
    }

    // Styles, alignment, indent, font family and list items survive saving and loading; adjacent
    // runs of one style are merged and a lone plain run is written as bare text.
    [Fact]
    public void RichTextKeepsStylesAndListsThroughSaveAndLoad()
    {
        // The first paragraph has three runs, of which only the middle one is styled.
        var first = new RichTextParagraph { Alignment = ERichTextAlignment.Center, Indent = 12.5 };
        first.Contents.Add(new RichTextRun("Plain "));
        first.Contents.Add(new RichTextRun("bold") { Bold = true, FontSizeFactor = 1.5, FontFamily = "Arial" });
        first.Contents.Add(new RichTextRun(" tail"));
        var list = new RichTextList { ListType = ERichTextListType.Numbered };
        foreach (string text in new[] { "one", "two" })
        {
            var item = new RichTextListItem();
            item.Blocks.Add(Paragraph(text));
            list.Items.Add(item);
        }
        // Two unstyled runs, "x" and "y", which compaction is expected to merge into "xy".
        RichTextParagraph merged = Paragraph("x");
        merged.Contents.Add(new RichTextRun("y"));
        var section = new RichTextSection();
        section.Blocks.Add(first);
        section.Blocks.Add(list);
        section.Blocks.Add(merged);

        // Compaction runs before saving, so the merged runs are what get written.
        section.CompactContents();
        var element = new XElement("Value");
        section.SaveTo(element);
        // The section is loaded from the serialized string rather than the same XElement, so the
        // XML text itself is what is checked.
        var loaded = new RichTextSection(XElement.Parse(element.ToString()));

        var loadedFirst = Assert.IsType<RichTextParagraph>(loaded.Blocks[0]);
        Assert.Equal(ERichTextAlignment.Center, loadedFirst.Alignment);
        Assert.Equal(12.5, loadedFirst.Indent);
        // The plain runs around "bold" stay separate, because their neighbour differs in style.
        Assert.Equal(new[] { "Plain ", "bold", " tail" }, loadedFirst.Contents.Cast<RichTextRun>().Select(r => r.Text));
        var bold = (RichTextRun)loadedFirst.Contents[1];
        Assert.True(bold.Bold);
        Assert.Equal(1.5, bold.FontSizeFactor);
        Assert.Equal("Arial", bold.FontFamily);
        Assert.True(((RichTextRun)loadedFirst.Contents[0]).HasNoStyle);
        var loadedList = Assert.IsType<RichTextList>(loaded.Blocks[1]);
        Assert.Equal(ERichTextListType.Numbered, loadedList.ListType);
        Assert.Equal(new[] { "one", "two" }, loadedList.Items.Select(i => ((RichTextRun)((RichTextParagraph)i.Blocks.Single()).Contents.Single()).Text));
        // The last written block's text is just "xy", and loading gives a single run with that
        // text.
        Assert.Equal("xy", element.Elements().Last().Value);
        Assert.Equal("xy", ((RichTextRun)Assert.IsType<RichTextParagraph>(loaded.Blocks[2]).Contents.Single()).Text);
    }

    /// <summary>
    /// Passing true creates the project at the path; false opens the existing one.
    /// </summary>
    private static IProject NewProject(string path, bool create) =>
        ServiceProvider.GetGlobalService<IProjectManager>().NewProject(path, create)!;

    private static IStructuredDocument NewDocument(IProject project, string name) =>
        (IStructuredDocument)project.CreateFile(name, IFile.EFileType.StructuredDocument).Document!;

    private static IStructuredDocument Document(IProject project, string name) =>
        (IStructuredDocument)project.Items.OfType<IFile>().Single(f => f.Name == name).Document!;

    private static IStructuredDocumentItem AddRow(IStructuredDocument document)
    {
        // Rows use the configuration's first item type, so no test has to create one.
        IStructuredDocumentItem item = document.CreateItem(document.Configuration.ItemTypes.First());
        document.AddItem(item);
        return item;
    }

    private static RichTextParagraph Paragraph(string text)
    {
        var paragraph = new RichTextParagraph();
        paragraph.Contents.Add(new RichTextRun(text));
        return paragraph;
    }
}
