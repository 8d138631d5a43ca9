/*
 * A test builds a throwaway project with one structured document. The document has a row type
 * covering seven attribute kinds. The test fills one row, reorders and removes rows, and saves. It
 * then discards the in-memory document and loads it again through the file. It checks that the row
 * id order, every attribute value and the row level come back unchanged. The helpers Add and Value
 * keep row creation and attribute lookup uniform.
 */
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Common.RichText;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Items;
using PelteRa.Models.Projects;
using PelteRa.Models.Services.Projects;
using Utilities.DotNet.Services;
using Spec = PelteRa.Models.Components.StructuredDocuments.StructuredDocumentSchemaBuilder.AttributeSpec;

namespace PelteRa.Models.Tests;

/// <summary>
/// Rows of a structured document, edited, saved and loaded again.
/// </summary>
public sealed class StructuredDocumentTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, and Dispose
    /// removes it afterwards.
    /// </summary>
    private readonly string m_dir = Directory.CreateTempSubdirectory("peltera-strdoc-").FullName;

    public void Dispose() => Directory.Delete(m_dir, true);

    // Every attribute kind, the levels and the row order survive a save and a reload.
    [Fact]
    public void EditedRowsComeBackEqualAfterSaveAndReload()
    {
        using IProject project = ServiceProvider.GetGlobalService<IProjectManager>().NewProject(Path.Combine(m_dir, "P.ssproject"), true)!;
        IFile file = project.CreateFile("Rows", IFile.EFileType.StructuredDocument);
        var document = (IStructuredDocument)file.Document!;
        // The Selection spec is the only one that carries a list, the choices its values may pick
        // from.
        IStructuredDocumentItemType type = StructuredDocumentSchemaBuilder.AddItemType(document, "Row",
            new Spec("Text", EAttributeDataType.PlainText), new Spec("Count", EAttributeDataType.Integer),
            new Spec("Weight", EAttributeDataType.Real), new Spec("Done", EAttributeDataType.Boolean),
            new Spec("Due", EAttributeDataType.DateTime), new Spec("State", EAttributeDataType.Selection, new[] { "Open", "Closed" }),
            new Spec("Body", EAttributeDataType.RichText));

        // Only the second row receives values. The first row is removed before saving, so its
        // defaults are never stored.
        IStructuredDocumentItem first = Add(document, type), second = Add(document, type), third = Add(document, type);
        // The value is in UTC so that the comparison at 67, which converts the loaded value to
        // UTC, matches in any local time zone.
        var due = new DateTime(2025, 3, 4, 5, 6, 0, DateTimeKind.Utc);
        Value<IPlainTextAttributeValue>(second, "Text").Value = "Brakes";
        Value<IIntegerAttributeValue>(second, "Count").Value = 42;
        Value<IRealAttributeValue>(second, "Weight").Value = 2.5;
        Value<IBooleanAttributeValue>(second, "Done").Value = true;
        Value<IDateTimeAttributeValue>(second, "Due").Value = due;
        var state = Value<ISelectionAttributeValue>(second, "State");
        // A selection is not set from text. The definition builds a new value from the choice
        // object held in its config, and Single throws if "Closed" is missing or appears twice.
        state.Value = state.Definition.CreateValue(state.Definition.DatatypeConfig.AvailableChoices.Single(c => c.Name == "Closed"));
        var body = new RichTextSection();
        var paragraph = new RichTextParagraph();
        // The bold run is what lets HasNonPlainContent at 71 show that formatting, and not just
        // text, survived.
        paragraph.Contents.Add(new RichTextRun("Stop safely") { Bold = true });
        body.Blocks.Add(paragraph);
        Value<IRichTextAttributeValue>(second, "Body").Value = body;
        second.Level = 3;
        Value<IPlainTextAttributeValue>(third, "Text").Value = "Lights";

        // The order is captured after the move and the removal, so the test checks that the saved
        // order is reproduced, whatever that order is.
        document.MoveItem(1, third);
        document.RemoveItem(first);
        Guid[] order = document.Items.Select(i => i.UniqueId).ToArray();
        document.Save();
        // Discarding drops the loaded document, so file.Document at 59 must load a new one from
        // disk, which NotSame at 60 confirms.
        document.Discard();

        var reloaded = (IStructuredDocument)file.Document!;
        Assert.NotSame(document, reloaded);
        Assert.Equal(order, reloaded.Items.Select(i => i.UniqueId).ToArray());
        IStructuredDocumentItem row = reloaded.Items.Single(i => i.UniqueId == second.UniqueId);
        Assert.Equal("Brakes", Value<IPlainTextAttributeValue>(row, "Text").Value);
        Assert.Equal(42, Value<IIntegerAttributeValue>(row, "Count").Value);
        Assert.Equal(2.5, Value<IRealAttributeValue>(row, "Weight").Value);
        Assert.True(Value<IBooleanAttributeValue>(row, "Done").Value);
        Assert.Equal(due, Value<IDateTimeAttributeValue>(row, "Due").Value.ToUniversalTime());
        Assert.Equal("Closed", Value<ISelectionAttributeValue>(row, "State").Value.SelectedChoices.Single().Name);
        RichTextSection loadedBody = Value<IRichTextAttributeValue>(row, "Body").Value;
        Assert.Equal("Stop safely", RichTextPlainText.GetText(loadedBody));
        Assert.True(RichTextPlainText.HasNonPlainContent(loadedBody));
        Assert.Equal(3, row.Level);
    }

    /// <summary>
    /// CreateItem only builds the row for the type; AddItem is what puts it into the document.
    /// </summary>
    private static IStructuredDocumentItem Add(IStructuredDocument document, IStructuredDocumentItemType type)
    {
        IStructuredDocumentItem item = document.CreateItem(type);
        document.AddItem(item);
        return item;
    }

    /// <summary>
    /// Value filters the attribute values by interface and then by name. It throws if no value, or
    /// more than one, matches.
    /// </summary>
    private static T Value<T>(IStructuredDocumentItem item, string name) where T : IAttributeValue =>
        item.AttributeValues.OfType<T>().Single(v => v.Name == name);
}
