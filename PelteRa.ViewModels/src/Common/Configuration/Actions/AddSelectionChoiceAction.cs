/*
 * Undoable action that adds a selection choice to a selection datatype and removes it again on
 * Undo. When the history releases the action while it is undone, the choice is no longer in the
 * datatype and is disposed.
 */
using PelteRa.ViewModels.Common.Configuration.Attributes.Datatypes;
using Utilities.DotNet.UndoRedo;

namespace PelteRa.ViewModels.Common.Configuration.Actions
{
	internal sealed class AddSelectionChoiceAction : IReleaseNotifiedUndoRedoAction
	{
		public string Description => "Add selection choice";

		public AddSelectionChoiceAction(SelectionChoiceVM selectionChoice, SelectionAttributeDatatypeVM datatype)
		{
			m_selectionChoice = selectionChoice;
			m_datatype = datatype;
		}

		public void Do()
		{
			m_datatype.AddSelectionChoice(m_selectionChoice);
		}

		public void Undo()
		{
			m_datatype.RemoveSelectionChoice(m_selectionChoice);
		}

		public void OnReleased(bool done)
		{
			if (!done)
			{
				m_selectionChoice.Dispose();
			}
		}

		private readonly SelectionChoiceVM m_selectionChoice;
		private readonly SelectionAttributeDatatypeVM m_datatype;
	}
}
