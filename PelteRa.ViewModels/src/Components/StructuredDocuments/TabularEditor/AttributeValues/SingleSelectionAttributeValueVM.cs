/*
 * Shows a single-selection attribute as one nullable choice, with a clear command that is
 * available only when empty is allowed, something is selected and editing is enabled. Setting
 * SelectedChoice writes a new model value built by the definition and raises the dependent
 * notifications. Changes from the model take the same notification path without writing back. Undo
 * and redo are tied to SelectedChoice through the action generator.
 */
using PelteRa.Actions.Generic;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Common.Naming;

using Utilities.DotNet;
using Utilities.DotNet.UndoRedo.Generators;
using Utilities.DotNet.WPF.Commands;
using PelteRa.ViewModels.Common.Errors;
using Utilities.DotNet.UndoRedo;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.AttributeValues;

/// <summary>
/// View model for single-selection attribute values
/// </summary>
public sealed class SingleSelectionAttributeValueVM : 
	SelectionAttributeValueVMBase,
	IUndoRedoManagedObject
{
	#region Readonly Fields

	private readonly ManagedObjectActionGenerator m_actionGenerator;
	private readonly DelegateCommand m_clearSelectionCommand;

	#endregion


	#region Normal Fields

	private ISelectionChoice? m_selectedChoice;
	private bool m_disposed;

	#endregion

	public ISelectionChoice? SelectedChoice
	{
		get => m_selectedChoice;
		set
		{
			if (m_selectedChoice == value) return;
			// Null is refused when the definition disallows empty, and at any time after Dispose
			// has run, so nothing can clear the model's value after disposal. A non-null choice is
			// still accepted.
			if (value == null && (m_disposed || !AllowsEmpty)) return;

			m_selectedChoice = value;
			Model.Value = Model.Definition.CreateValue(value);
			OnPropertyChanged(nameof(SelectedChoice));
			OnPropertyChanged(nameof(IsEmptySelection));
			OnPropertyChanged(nameof(CanClearSelection));
			m_clearSelectionCommand.RaiseCanExecuteChanged();
		}
	}
	public bool IsEmptySelection => m_selectedChoice == null;
	public bool CanClearSelection => AllowsEmpty && !IsEmptySelection && IsEditingEnabled;
	public IDelegateCommand ClearSelectionCommand => m_clearSelectionCommand;

	object? IUndoRedoManagedObject.this[string propertyName]
	{
		get => SelectedChoice;
		set
		{
			SelectedChoice = (ISelectionChoice?)value;
			BringValueIntoView();
		}
	}

	#region Constructors

	internal SingleSelectionAttributeValueVM(ISelectionAttributeValue model) : base(model)
	{
		// Only the first selected choice is taken; if the model holds several, the rest are not
		// shown here.
		m_selectedChoice = model.Value.SelectedChoices.FirstOrDefault();
		m_clearSelectionCommand = new(() => SelectedChoice = null, () => CanClearSelection);

		m_actionGenerator = new(this, nameof(SelectedChoice), _ => $"Edit attribute '{Name}' value");

		UpdateValueValidation();
	}

	#endregion
	/// <summary>
	/// Null when nothing is selected.
	/// </summary>
	internal override string GetSearchText() => m_selectedChoice?.Name;

	#region Protected Methods
	private protected override void OnModelPropertyChangedEvent(string propertyName)
	{
		if (propertyName != nameof(ISelectionAttributeValue.Value)) return;

		var newValue = Model.Value.SelectedChoices.FirstOrDefault();
		// Reference equality. Returning here means that when the model echoes an edit made through
		// the setter, the notifications are not raised a second time.
		if (newValue == m_selectedChoice) return;

		m_selectedChoice = newValue;
		OnPropertyChanged(nameof(SelectedChoice));
		OnPropertyChanged(nameof(IsEmptySelection));
		OnPropertyChanged(nameof(CanClearSelection));
		m_clearSelectionCommand.RaiseCanExecuteChanged();
	}

	private protected override void SetValueError(DocumentErrorInfo errorInfo) => 
		ErrorManager.SetError(nameof(SelectedChoice), errorInfo);

	#endregion
	#region IDisposable Implementation

	protected override void Dispose(bool disposing)
	{
		// Set before the base dispose runs, so the setter's null guard is already active during
		// teardown.
		m_disposed = true;
		if (disposing)
		{
			m_actionGenerator?.Dispose();
		}
		base.Dispose(disposing);
	}

	private protected override void OnAllowEmptyChanged()
	{
		OnPropertyChanged(nameof(CanClearSelection));
		m_clearSelectionCommand.RaiseCanExecuteChanged();
	}

	#endregion
}
