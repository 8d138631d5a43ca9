/*
 * Moves an item within its container as an undoable step. It records a return index at
 * construction for Undo, so the action has to be built before the move happens.
 */
using Utilities.DotNet.UndoRedo;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.Actions;

internal class MoveDocumentItemAction : IUndoRedoAction
{
	#region Readonly Fields

	private readonly StructuredDocumentItemVM m_item;
	private readonly StructuredDocumentItemContainerVM m_container;
	private readonly int m_undoIndex;
	private readonly int m_doIndex;

	#endregion
	public string Description => "Move document item";

	public MoveDocumentItemAction(StructuredDocumentItemVM item, StructuredDocumentItemContainerVM container, int newIndex)
	{
		m_item = item;
		m_container = container;
		m_doIndex = newIndex;

		var undoIndex = m_container.Items.IndexOf(item);
		// Example: an item at index 5 moved to 2 gets an undo index of 6, while one at 1 moved to
		// 4 keeps 1. The offset applies only when moving toward the front.
		m_undoIndex = undoIndex > newIndex ? undoIndex + 1 : undoIndex;
	}

	public void Do() => m_container.DoMoveItem(m_item, m_doIndex);

	public void Undo() => m_container.DoMoveItem(m_item, m_undoIndex);
}
