/*
 * Batches level changes for several items into one undoable step. The constructor snapshots each
 * item's current level in the same order as the change list. Do applies the new levels in list
 * order, and Undo restores the snapshots by index.
 */
using Utilities.DotNet.UndoRedo;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.Actions;

/// <summary>
/// Undoable action that sets the levels of several document items in one batch.
/// </summary>
internal class ChangeDocumentItemLevelsAction : IUndoRedoAction
{
	#region Readonly Fields

	private readonly IReadOnlyList<(StructuredDocumentItemVM Item, int Level)> m_changes;
	private readonly IReadOnlyList<int> m_undoLevels;

	#endregion
	public string Description => "Change document item level";

	public ChangeDocumentItemLevelsAction(IReadOnlyList<(StructuredDocumentItemVM Item, int Level)> changes)
	{
		m_changes = changes;
		// Entry i of this list belongs to entry i of m_changes, and Undo relies on that pairing.
		var undoLevels = new List<int>(changes.Count);
		foreach (var change in changes)
		{
			var (item, _) = change;
			undoLevels.Add(item.Level);
		}
		m_undoLevels = undoLevels;
	}

	public void Do()
	{
		for (var i = 0; i < m_changes.Count; i++)
		{
			m_changes[i].Item.DoSetLevel(m_changes[i].Level);
		}
	}

	public void Undo()
	{
		for (var i = 0; i < m_changes.Count; i++)
		{
			m_changes[i].Item.DoSetLevel(m_undoLevels[i]);
		}
	}
}
