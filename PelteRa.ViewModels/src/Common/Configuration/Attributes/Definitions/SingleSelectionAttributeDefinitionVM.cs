/*
 * Holds the chosen initial value of a single-selection attribute and writes it to the model as a
 * one-choice value; undo/redo is paired with the explicit indexer.
 */
using System.Linq;
using Utilities.DotNet.UndoRedo.Generators;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.ViewModels.Common.Errors;

namespace PelteRa.ViewModels.Common.Configuration.Attributes.Definitions;

public sealed class SingleSelectionAttributeDefinitionVM : SelectionAttributeDefinitionVMBase, IUndoRedoManagedObject
{
	private readonly ManagedObjectActionGenerator m_actionGenerator;

	private ISelectionChoice? m_selectedChoice;

	public ISelectionChoice? SelectedChoice
	{
		get
		{
			return m_selectedChoice;
		}
		set
		{
			if (Equals(m_selectedChoice, value))
			{
				return;
			}

			// A choice can be replaced but never cleared this way; a null arriving through the
			// indexer is dropped the same way.
			if (value is null || ReferenceEquals(m_selectedChoice, value))
			{
				// Ignore unselection request or request to select the current selected choice
				return;
			}

			m_selectedChoice = value;
			// The model value is rebuilt from a one-element list each time the choice changes.
			Model.InitialValue = Model.CreateValue([m_selectedChoice]);
			OnPropertyChanged(nameof(SelectedChoice));
		}
	}

	object? IUndoRedoManagedObject.this[string propertyName]
	{
		get
		{
			// Returns the selected choice whatever the name, since it is the only managed
			// property.
			return SelectedChoice;
		}
		set
		{
			SelectedChoice = (ISelectionChoice?)value;
			BringInitialValueIntoView();
		}
	}

	internal SingleSelectionAttributeDefinitionVM(IAttributeDefinition model) : base(model)
	{
		// Starts from the first stored choice, or null when the model value holds none.
		m_selectedChoice = Model.InitialValue.SelectedChoices.FirstOrDefault();
		m_actionGenerator = new ManagedObjectActionGenerator(this, nameof(SelectedChoice), _ => $"Edit attribute '{Model.Name}' initial value");

		UpdateInitialValueValidation();
	}

	private protected override void SetInitialValueError(DocumentErrorInfo errorInfo)
	{
		ErrorManager.SetError(nameof(SelectedChoice), errorInfo);
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			m_actionGenerator?.Dispose();
		}

		base.Dispose(disposing);
	}
}
