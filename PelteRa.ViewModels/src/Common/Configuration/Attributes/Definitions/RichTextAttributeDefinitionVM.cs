/*
 * Keeps a rich-text attribute's initial value as a XAML package in a rich text box state manager,
 * converting between the model's rich text and flow document form in each direction. Content
 * changes are registered as undoable state updates and written to the model; SetState applies a
 * stored state, converts it without filtering and focuses the field. Copy and paste commands route
 * clipboard data through the rich-text filters.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Utilities.DotNet.UndoRedo.Generators;
using Utilities.DotNet.WPF.AttachedProperties;
using Utilities.DotNet.WPF.Commands;
using PelteRa.Actions.Generic;
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.ViewModels.Common.Errors;
using PelteRa.ViewModels.Common.RichText;
using PelteRa.ViewModels.Converters;

namespace PelteRa.ViewModels.Common.Configuration.Attributes.Definitions;

public sealed class RichTextAttributeDefinitionVM : AttributeDefinitionVM, IStateSetter<RichTextBoxState<XamlPackageContainer>>
{
	public RichTextBoxStateManagerXamlPackage InitialValueTBSM { get; }

	public ICommand CopyingCommand { get; }

	public ICommand PastingCommand { get; }

	public void SetState(object targetId, RichTextBoxState<XamlPackageContainer> stateInfo)
	{
		// Any other target is ignored.
		if (targetId == InitialValueTBSM)
		{
			InitialValueTBSM.SetState(stateInfo);
			Model.InitialValue = FlowDocumentToRichTextConverter.Convert(stateInfo.Content.EncodedData, FlowDocumentToRichTextConverter.EFilterMode.None);
			BringInitialValueIntoView();
		}
	}

	internal RichTextAttributeDefinitionVM(IAttributeDefinition model) : base(model)
	{
		CopyingCommand = new DelegateCommand<DataObjectCopyingEventArgs>(RichTextCopyFilter.FilterCopiedData);
		PastingCommand = new DelegateCommand<DataObjectPastingEventArgs>(RichTextPasteFilter.FilterPastedData);
		InitialValueTBSM = new RichTextBoxStateManagerXamlPackage(RichTextToFlowDocumentConverter.ConvertToXamlPackage(Model.InitialValue));
		InitialValueTBSM.ContentChanged += OnInitialValueChangedEvent;

		UpdateInitialValueValidation();
	}

	private protected override void SetInitialValueError(DocumentErrorInfo errorInfo)
	{
		ErrorManager.SetError(nameof(InitialValueTBSM), errorInfo);
	}

	private void OnInitialValueChangedEvent(RichTextBoxStateManagerBase<XamlPackageContainer> sender, RichTextBoxStateChangedEventArgs<XamlPackageContainer> e)
	{
		// The action stores the old and new content states with this object and the manager as
		// target, the pair SetState checks; the model then gets the new content converted with no
		// filter mode.
		ActionManager.Register(new UpdateStateAction<RichTextBoxState<XamlPackageContainer>>(this, InitialValueTBSM, e.OldState, e.NewState, $"Edit attribute '{Model.Name}' initial value"));

		Model.InitialValue = FlowDocumentToRichTextConverter.Convert(e.NewState.Content.EncodedData, FlowDocumentToRichTextConverter.EFilterMode.None);
	}

	private IRichTextAttributeDefinition Model => (IRichTextAttributeDefinition)base.Model;
}
