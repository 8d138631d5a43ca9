/*
 * Keeps a plain-text attribute's initial value in a text box state manager and copies each text
 * change into the model. User edits arrive through TextChanged and are registered as undoable
 * state updates; SetState applies a stored state back, writes the model and focuses the field.
 */
using PelteRa.ViewModels.Common.Errors;
using PelteRa.Actions.Generic;
using PelteRa.Models.Common.Attributes.Definitions;
using Utilities.DotNet.UndoRedo.Generators;

namespace PelteRa.ViewModels.Common.Configuration.Attributes.Definitions;

public sealed class PlainTextAttributeDefinitionVM : AttributeDefinitionVM
{
	public Utilities.DotNet.WPF.AttachedProperties.TextBoxStateManager InitialValueTBSM { get; }

	public int MaxLength => Model.DatatypeConfig.MaxLength;

	/// <summary>
	/// Targets other than this manager are passed to the base implementation.
	/// </summary>
	public override void SetState(object targetId, Utilities.DotNet.WPF.AttachedProperties.TextBoxState stateInfo)
	{
		if (targetId == InitialValueTBSM)
		{
			InitialValueTBSM.SetState(stateInfo);
			Model.InitialValue = stateInfo.Text;
			BringInitialValueIntoView();
		}
		else
		{
			base.SetState(targetId, stateInfo);
		}
	}

	internal PlainTextAttributeDefinitionVM(IAttributeDefinition model) : base(model)
	{
		InitialValueTBSM = new Utilities.DotNet.WPF.AttachedProperties.TextBoxStateManager(Model.InitialValue);
		InitialValueTBSM.TextChanged += OnInitialValueChangedEvent;

		UpdateInitialValueValidation();
	}

	private protected override void SetInitialValueError(DocumentErrorInfo errorInfo)
	{
		ErrorManager.SetError(nameof(InitialValueTBSM), errorInfo);
	}

	private protected override void OnModelPropertyChangedEvent(string propertyName)
	{
		if (propertyName is nameof(MaxLength))
		{
			OnPropertyChanged(nameof(MaxLength));
		}
	}

	private void OnInitialValueChangedEvent(Utilities.DotNet.WPF.AttachedProperties.TextBoxStateManager sender, Utilities.DotNet.WPF.AttachedProperties.TextBoxStateChangedEventArgs e)
	{
		// The edit has already happened in the text box, so the action records the old and new
		// states with this object and the manager as target, the same pair the SetState check
		// above matches.
		ActionManager.Register(new UpdateStateAction<Utilities.DotNet.WPF.AttachedProperties.TextBoxState>(this, InitialValueTBSM, e.OldState, e.NewState, $"Edit attribute '{Model.Name}' initial value"));

		Model.InitialValue = e.NewState.Text;
	}

	private IPlainTextAttributeDefinition Model => (IPlainTextAttributeDefinition)base.Model;
}
