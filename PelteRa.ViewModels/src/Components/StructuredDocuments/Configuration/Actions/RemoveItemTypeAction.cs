/*
 * Undoable removal of an item type, the mirror of the add action: Do removes the view model
 * through the page and Undo adds the same instance back. The view model is disposed only if the
 * action is released while still done, because an undone removal has put it back in the list.
 */
using PelteRa.ViewModels.Components.StructuredDocuments.Configuration.Pages;
using Utilities.DotNet.UndoRedo;

namespace PelteRa.ViewModels.Components.StructuredDocuments.Configuration.Actions;

internal sealed class RemoveItemTypeAction : IReleaseNotifiedUndoRedoAction
{
    private readonly StructuredDocumentItemTypeConfigVM m_itemType;
    private readonly StructuredDocumentItemTypesConfigVM m_page;

    public string Description => "Remove item type";

    /// <summary>
    /// Removal rules are checked by the page before this action is built; Do itself does not check
    /// them again.
    /// </summary>
    public RemoveItemTypeAction(StructuredDocumentItemTypeConfigVM itemType, StructuredDocumentItemTypesConfigVM page)
    {
        m_itemType = itemType;
        m_page = page;
    }

    public void Do()
    {
        m_page.RemoveItemTypeVM(m_itemType);
    }

    public void Undo()
    {
        m_page.AddItemTypeVM(m_itemType);
    }

    public void OnReleased(bool done)
    {
        // Released while done: the removed item type is no longer part of the document.
        if (done)
            m_itemType.Dispose();
    }
}
