/*
 * Binds a rich-text attribute to a rich text box whose state is held as a XAML package. At
 * construction the model's section is converted to a package for the box. Each content change is
 * registered as an undoable UpdateStateAction and converted back into a section for the model.
 * Undo or redo returns through SetState, which does the same conversion after restoring the box.
 * Copy and paste pass through filter commands, and plain text is produced by flattening the
 * section tree.
 */
using System;
using System.Text;
using System.Windows.Input;

using PelteRa.Actions.Generic;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Common.RichText;
using PelteRa.ViewModels.Common.Errors;
using PelteRa.ViewModels.Common.RichText;
using PelteRa.ViewModels.Converters;
using PelteRa.ViewModels.Services.Documents;

using Utilities.DotNet;
using Utilities.DotNet.WPF.AttachedProperties;
using Utilities.DotNet.WPF.Commands;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.AttributeValues;

/// <summary>
/// View model for rich text attribute values
/// </summary>
public sealed class RichTextAttributeValueVM : 
	AttributeValueVM, 
	IStateSetter<RichTextBoxState<XamlPackageContainer>>,
	IInlineCompletionContextProvider
{
	#region Public Properties

	public RichTextBoxStateManagerXamlPackage ValueTBSM { get; }

	public ICommand CopyingCommand { get; }
	public ICommand PastingCommand { get; }

	#endregion
	#region IStateSetter Implementation

	public void SetState(object targetId, RichTextBoxState<XamlPackageContainer> stateInfo)
	{
		if (targetId == ValueTBSM)
		{
			ValueTBSM.SetState(stateInfo);
			// Converted with no filtering, just as for a live edit, so undo and redo leave the
			// model in the same form as the original edit.
			Model.Value = FlowDocumentToRichTextConverter.Convert(stateInfo.Content.EncodedData, FlowDocumentToRichTextConverter.EFilterMode.None);
			BringValueIntoView();
		}
	}


	#endregion
	#region Constructors

	internal RichTextAttributeValueVM(IAttributeValue<RichTextSection> model) : base(model)
	{
		CopyingCommand = new DelegateCommand<DataObjectCopyingEventArgs>(RichTextCopyFilter.FilterCopiedData);
		PastingCommand = new DelegateCommand<DataObjectPastingEventArgs>(RichTextPasteFilter.FilterPastedData);
		ValueTBSM = new RichTextBoxStateManagerXamlPackage(RichTextToFlowDocumentConverter.ConvertToXamlPackage(model.Value));
		ValueTBSM.ContentChanged += OnValueChangedEvent;

		UpdateValueValidation();
	}

	#endregion
	#region IInlineCompletionContextProvider Implementation

	/// <summary>
	/// Always offered, unlike plain text, where it depends on the length limit.
	/// </summary>
	bool IInlineCompletionContextProvider.SupportsInlineCompletion => true;

	InlineCompletionContext? IInlineCompletionContextProvider.BuildCompletionContext(string prefix) =>
		BuildCompletionContextCore(prefix);

	#endregion

	internal override string GetPlainText() => Flatten(Model.Value);

	private static string Flatten(RichTextSection section)
	{
		var sb = new StringBuilder();
		AppendBlocks(section.Blocks, sb);
		// Trim drops the newline after the last paragraph, along with any other leading or
		// trailing whitespace.
		return sb.ToString().Trim();
	}

	private static void AppendBlocks(System.Collections.Generic.IEnumerable<IRichTextBlock> blocks, StringBuilder sb)
	{
		foreach (var block in blocks)
		{
			// Only runs inside paragraphs add text; other inline content is skipped, and other
			// block types add nothing. Each paragraph ends with a newline, so paragraphs "Hi" and
			// "There" flatten to "Hi\nThere".
			if (block is RichTextParagraph p)
			{
				foreach (var content in p.Contents)
				{
					if (content is RichTextRun run)
					{
						_ = sb.Append(run.Text);
					}
				}
				_ = sb.Append('\n');
			}
			else if (block is RichTextSection s)
			{
				// Nested sections are walked in place, so their text keeps its document order.
				AppendBlocks(s.Blocks, sb);
			}
		}
	}

	#region Protected Methods

	private protected override void SetValueError(DocumentErrorInfo errorInfo) => 
		ErrorManager.SetError(nameof(ValueTBSM), errorInfo);

	#endregion
	#region Event Handlers

	private void OnValueChangedEvent(RichTextBoxStateManagerBase<XamlPackageContainer> sender, RichTextBoxStateChangedEventArgs<XamlPackageContainer> e)
	{
		_ = ActionManager.Register(new UpdateStateAction<RichTextBoxState<XamlPackageContainer>>(this, ValueTBSM, e.OldState, e.NewState, $"Edit attribute '{Name}'"));
		Model.Value = FlowDocumentToRichTextConverter.Convert(e.NewState.Content.EncodedData, FlowDocumentToRichTextConverter.EFilterMode.None);
	}

	#endregion
	#region Private Properties

	private IRichTextAttributeValue Model => (IRichTextAttributeValue)base.Model!;

	#endregion
}
