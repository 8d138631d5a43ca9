/*
 * Undoable action that adds an item type: Do adds the view model through the page and Undo removes
 * it, so the document configuration and the page's list change together. If the undo history
 * releases the action while it is undone, the view model is disposed.
 */
using PelteRa.ViewModels.Components.StructuredDocuments.Configuration.Pages;
using Utilities.DotNet.UndoRedo;

namespace PelteRa.ViewModels.Components.StructuredDocuments.Configuration.Actions;

internal sealed class AddItemTypeAction : IReleaseNotifiedUndoRedoAction
{
    private readonly StructuredDocumentItemTypeConfigVM m_itemType;
    private readonly StructuredDocumentItemTypesConfigVM m_page;

    public string Description => "Add item type";

    /// <summary>
    /// The same view model instance is kept for the action's whole life, so redo after undo puts
    /// back the very object that was removed.
    /// </summary>
    public AddItemTypeAction(StructuredDocumentItemTypeConfigVM itemType, StructuredDocumentItemTypesConfigVM page)
    {
        m_itemType = itemType;
        m_page = page;
    }

    public void Do()
    {
        m_page.AddItemTypeVM(m_itemType);
    }

    public void Undo()
    {
        m_page.RemoveItemTypeVM(m_itemType);
    }

    public void OnReleased(bool done)
    {
        // Released while undone: the item type is no longer part of the document.
        if (!done)
            m_itemType.Dispose();
    }
}
