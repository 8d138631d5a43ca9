/*
 * Inserts an item into a container at a given index as an undoable step, and removes it again on
 * Undo. When the action is released while undone, the item is disposed.
 */
using Utilities.DotNet.UndoRedo;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.Actions;

internal class InsertDocumentItemAction : IReleaseNotifiedUndoRedoAction
{
	#region Readonly Fields

	private readonly StructuredDocumentItemVM m_item;
	private readonly StructuredDocumentItemContainerVM m_container;
	private readonly int m_insertionIndex;

	#endregion
	public string Description { get; }

	public InsertDocumentItemAction(StructuredDocumentItemVM item, StructuredDocumentItemContainerVM container, int insertionIndex, string description)
	{
		m_item = item;
		m_container = container;
		m_insertionIndex = insertionIndex;
		Description = description;
	}
	public void Do() => m_container.DoInsertItem(m_item, m_insertionIndex);

	public void Undo() => m_container.DoRemoveItem(m_item);

	public void OnReleased(bool done)
	{
		// Only the undone case disposes, because a done action has left the item inserted in the
		// container.
		if (!done)
		{
			m_item.Dispose();
		}
	}
}
