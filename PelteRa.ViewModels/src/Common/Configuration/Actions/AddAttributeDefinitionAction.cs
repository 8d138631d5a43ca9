/*
 * Undoable action that adds an attribute definition to an element type. Do adds it, Undo removes
 * it, and when the undo/redo history releases the action the definition is disposed only if the
 * action was not in its done state.
 */
using PelteRa.ViewModels.Common.Configuration.Attributes.Definitions;
using PelteRa.ViewModels.Common.Configuration.Elements;
using Utilities.DotNet.UndoRedo;

namespace PelteRa.ViewModels.Common.Configuration.Actions
{
	internal sealed class AddAttributeDefinitionAction : IReleaseNotifiedUndoRedoAction
	{
		public string Description => "Add attribute definition";

		public AddAttributeDefinitionAction(AttributeDefinitionVM attributeDefinition, ElementTypeConfigVM elementType)
		{
			m_attributeDefinition = attributeDefinition;
			m_elementType = elementType;
		}

		public void Do()
		{
			m_elementType.AddAttributeDefinition(m_attributeDefinition);
		}

		public void Undo()
		{
			m_elementType.RemoveAttributeDefinition(m_attributeDefinition);
		}

		/// <summary>
		/// When done is false, Undo has removed the definition from the element type, so disposing
		/// it here does not touch a definition the element type still holds.
		/// </summary>
		public void OnReleased(bool done)
		{
			if (!done)
			{
				m_attributeDefinition.Dispose();
			}
		}

		private readonly AttributeDefinitionVM m_attributeDefinition;
		private readonly ElementTypeConfigVM m_elementType;
	}
}
