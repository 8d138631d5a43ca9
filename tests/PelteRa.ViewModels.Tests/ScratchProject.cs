/*
 * Builds a throwaway project for view-model tests. The constructor asks the global IProjectManager
 * for a new project file inside a new temporary folder, and Dispose closes the project and then
 * deletes that folder recursively. NewDocument fills a structured document with ReqID/Text rows
 * from a single item type. Row finds one of those rows by its ReqID, and Link relates a row of one
 * document to a row of another, so a test creates its documents before it picks rows or links
 * them.
 */
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Common.RichText;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Items;
using PelteRa.Models.Projects;
using PelteRa.Models.Services.Projects;
using Utilities.DotNet.Services;
using Spec = PelteRa.Models.Components.StructuredDocuments.StructuredDocumentSchemaBuilder.AttributeSpec;

namespace PelteRa.ViewModels.Tests;

/// <summary>
/// A new project in a scratch folder, with structured documents of "ReqID" (plain text) and "Text" (rich text) rows.
/// </summary>
internal sealed class ScratchProject : IDisposable
{
    /// <summary>
    /// Each instance gets its own new directory under the system temp path, so tests running side
    /// by side never share project files.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("peltera-vm-").FullName;

    public IProject Project { get; }

    /// <summary>
    /// The initializer for Folder runs before this body, so the folder already exists when the
    /// project file path is built inside it.
    /// </summary>
    public ScratchProject() =>
        Project = ServiceProvider.GetGlobalService<IProjectManager>().NewProject(Path.Combine(Folder, "P" + IProject.FILE_EXTENSION), true)!;

    public void Dispose()
    {
        // The project is disposed before the recursive delete, so the folder is removed only after
        // the project is done with its files.
        Project.Dispose();
        Directory.Delete(Folder, true);
    }

    /// <summary>A new document whose rows (ReqID, Text) are given in order; the seed row is removed.</summary>
    public IStructuredDocument NewDocument(string name, params (string Id, string Text)[] rows)
    {
        var document = (IStructuredDocument)Project.CreateFile(name, IFile.EFileType.StructuredDocument).Document!;
        // ToList copies the items before any are removed, because removing from the live
        // collection while enumerating it could invalidate the loop.
        foreach (IStructuredDocumentItem seed in document.Items.ToList())
            document.RemoveItem(seed);
        // A single item type is added for each document and every row is created from it. Each row
        // therefore has exactly one ReqID and one Text value, which the Single calls below and in
        // Row depend on.
        IStructuredDocumentItemType type = StructuredDocumentSchemaBuilder.AddItemType(document, "Row",
            new Spec("ReqID", EAttributeDataType.PlainText), new Spec("Text", EAttributeDataType.RichText));
        foreach ((string id, string text) in rows)
        {
            IStructuredDocumentItem item = document.CreateItem(type);
            document.AddItem(item);
            item.AttributeValues.OfType<IPlainTextAttributeValue>().Single(v => v.Name == "ReqID").Value = id;
            // The rich text is one section holding one paragraph holding one run. For example,
            // ("R-1", "Brake") gives ReqID "R-1" and a Text section whose only run reads "Brake".
            var paragraph = new RichTextParagraph();
            paragraph.Contents.Add(new RichTextRun(text));
            var section = new RichTextSection();
            section.Blocks.Add(paragraph);
            item.AttributeValues.OfType<IRichTextAttributeValue>().Single(v => v.Name == "Text").Value = section;
        }
        return document;
    }

    /// <summary>
    /// Single throws unless exactly one row carries the given ReqID, so a missing or duplicated id
    /// fails the test here.
    /// </summary>
    public static IStructuredDocumentItem Row(IStructuredDocument document, string id) =>
        document.Items.Single(i => i.AttributeValues.OfType<IPlainTextAttributeValue>().Any(v => v.Name == "ReqID" && v.Value == id));

    /// <summary>Links a row to a row of another document, as the editor's link action does.</summary>
    public static void Link(IStructuredDocument source, IStructuredDocumentItem from, IStructuredDocument target, IStructuredDocumentItem to)
    {
        // The row-level relation below refers both to this document-level relation, which points
        // at the target's ReferenceId, and to the target row's LocalId. Both relations use the
        // source configuration's default types.
        var documentsRelation = source.CreateDocumentsRelation(source.Configuration.GetDefaultDocumentsRelationType(), target.ReferenceId);
        source.AddOutgoingDocumentsRelation(documentsRelation);
        from.AddOutgoingRelation(from.CreateOutgoingRelation(source.Configuration.GetDefaultElementsRelationType(), documentsRelation, LocalId.Build(to)));
    }
}
