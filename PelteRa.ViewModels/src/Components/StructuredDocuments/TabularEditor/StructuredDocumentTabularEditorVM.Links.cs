using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Items;
using System.Collections.Generic;
using System.Linq;
using Utilities.DotNet.UndoRedo;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor;

public sealed partial class StructuredDocumentTabularEditorVM
{
    /// <summary>
    /// Links the items copied or cut in another document (the link source) to the selected items:
    /// each source item gets an outgoing link to each selected item, as a drop from that document
    /// does.
    /// </summary>
    private void LinkItems()
    {
        var source = ResolveLinkSource();
        if (source is null)
            return;

        var targets = GetSelectedItems();
        foreach (var sourceItem in source.Value.Items)
        {
            foreach (var target in targets)
            {
                // Recorded on the source document's undo stack, since the relation belongs to it.
                AddItemLink(source.Value.Document, sourceItem, source.Value.ActionManager, m_modelDocument, target.ModelDocumentItem);
            }
        }
    }

    /// <summary>
    /// Resolves the link source from the clipboard: the items it was filled from, their document
    /// and that document's action manager. Null when the clipboard is empty, was filled from this
    /// document, its document is no longer open, or none of its items is still in that document.
    /// </summary>
    private (IStructuredDocument Document, IReadOnlyList<IStructuredDocumentItem> Items, IUndoRedoActionManager ActionManager)? ResolveLinkSource()
    {
        var sourceDocument = m_clipboard.SourceDocument;
        if (!m_clipboard.HasItems || sourceDocument is null || sourceDocument == m_modelDocument)
            return null;

        var sourcePane = DocumentPane?.Workspace.DocumentPanes.FirstOrDefault(pane => pane.Document == sourceDocument);
        if (sourcePane is null)
            return null;

        // Items deleted from the source document since they were copied are left out.
        var sourceItems = m_clipboard.SourceReferences.Where(item => sourceDocument.Items.Contains(item)).ToList();
        if (sourceItems.Count == 0)
            return null;

        return (sourceDocument, sourceItems, sourcePane.ActionManager);
    }
}
