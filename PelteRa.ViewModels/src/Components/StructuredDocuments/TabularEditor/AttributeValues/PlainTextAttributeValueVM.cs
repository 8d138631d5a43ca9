/*
 * Binds a plain-text attribute to a text box through a TextBoxStateManager. Each text change from
 * the box is registered as an UpdateStateAction holding the old and new box state, and its text is
 * written to the model. Undo and redo come back through SetState, which restores the box state,
 * writes its text to the model and scrolls the value into view.
 */
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.ViewModels.Common.Errors;
using PelteRa.ViewModels.Services.Documents;

using Utilities.DotNet;
using Utilities.DotNet.UndoRedo;
using Utilities.DotNet.WPF.AttachedProperties;
using PelteRa.Actions.Generic;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.AttributeValues;

/// <summary>
/// View model for plain text attribute values
/// </summary>
public sealed class PlainTextAttributeValueVM : 
	AttributeValueVM, 
	IStateSetter<TextBoxState>,
	IInlineCompletionContextProvider
{
	#region Public Properties
	public TextBoxStateManager ValueTBSM { get; }
	public int MaxLength => Model.MaxLength;

	/// <summary>
	/// Completion is offered when there is no length limit (zero or less) or when the limit is at
	/// least 100. For example, a limit of 50 turns it off.
	/// </summary>
	bool IInlineCompletionContextProvider.SupportsInlineCompletion =>
		MaxLength <= 0 || MaxLength >= 100;

	InlineCompletionContext? IInlineCompletionContextProvider.BuildCompletionContext(string prefix) =>
		BuildCompletionContextCore(prefix);

	#endregion
	#region Protected Methods

	internal override string GetPlainText() => Model.Value;

	#endregion
	#region IStateSetter Implementation

	public void SetState(object targetId, TextBoxState stateInfo)
	{
		// Reference comparison; any other target is ignored.
		if (targetId == ValueTBSM)
		{
			ValueTBSM.SetState(stateInfo);
			Model.Value = stateInfo.Text;
			BringValueIntoView();
		}
	}


	#endregion
	#region Constructors

	internal PlainTextAttributeValueVM(IPlainTextAttributeValue model) : base(model)
	{
		ValueTBSM = new TextBoxStateManager(model.Value);
		ValueTBSM.TextChanged += OnValueChangedEvent;

		UpdateValueValidation();
	}

	#endregion
	#region Protected Methods

	private protected override void SetValueError(DocumentErrorInfo errorInfo) => 
		ErrorManager.SetError(nameof(ValueTBSM), errorInfo);
	
	private protected override void OnModelPropertyChangedEvent(string propertyName)
	{
		// Only MaxLength is forwarded; other model property changes are not reflected here.
		if (propertyName == nameof(IPlainTextAttributeValue.MaxLength)) OnPropertyChanged(nameof(MaxLength));
	}

	#endregion
	#region Event Handlers

	private void OnValueChangedEvent(TextBoxStateManager sender, TextBoxStateChangedEventArgs e)
	{
		_ = ActionManager.Register(
			new UpdateStateAction<TextBoxState>(this, ValueTBSM, e.OldState, e.NewState, $"Edit attribute '{Name}'"));
		Model.Value = e.NewState.Text;
	}

	#endregion
	#region Private Properties

	private IPlainTextAttributeValue Model => (IPlainTextAttributeValue)base.Model;

	#endregion
}
