/*
 * Records one item's level change as an undoable step. It captures the item's current level when
 * the action is built, so Undo restores that level and Do reapplies the new one.
 */
using Utilities.DotNet.UndoRedo;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.Actions;

/// <summary>
/// Undoable action that sets a document item's level.
/// </summary>
internal class ChangeDocumentItemLevelAction : IUndoRedoAction
{
	#region Readonly Fields

	private readonly StructuredDocumentItemVM m_item;
	private readonly int m_doLevel;
	private readonly int m_undoLevel;

	#endregion
	public string Description => "Change document item level";

	public ChangeDocumentItemLevelAction(StructuredDocumentItemVM item, int newLevel)
	{
		m_item = item;
		m_doLevel = newLevel;
		// Read at construction, so the action has to be created before the new level is applied.
		m_undoLevel = item.Level;
	}
	public void Do() => m_item.DoSetLevel(m_doLevel);

	public void Undo() => m_item.DoSetLevel(m_undoLevel);
}
