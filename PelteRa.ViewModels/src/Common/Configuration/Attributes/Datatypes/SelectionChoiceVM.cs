/*
 * View model for one selection choice, with its name and description edited through text box state
 * managers. Each text change is recorded as an undoable state action and then applied to the
 * model. A name is written to the model only if it is non-empty, has no leading or trailing
 * spaces, and is unique among its sibling choices regardless of case. An invalid name stays in the
 * text box and shows as an error, while ValidatedName keeps the last valid name. The parent
 * datatype must be set before validation, because the uniqueness check reads its choices.
 */
using System;
using PelteRa.Actions.Generic;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.ViewModels.Common.EditionContexts;
using PelteRa.ViewModels.Common.Errors;
using PelteRa.ViewModels.Utils;
using Utilities.DotNet.UndoRedo;
using Utilities.DotNet.WPF.AttachedProperties;
using Utilities.DotNet.WPF.Common;

namespace PelteRa.ViewModels.Common.Configuration.Attributes.Datatypes
{
	public class SelectionChoiceVM : NestedEditionContextWithValidation, IStateSetter<TextBoxState>
	{
		/// <summary>
		/// Id is read from the model once, and the parent sorts its view by it.
		/// </summary>
		public int Id { get; }

		public TextBoxStateManager NameTBSM { get; }

		public TextBoxStateManager DescriptionTBSM { get; }

		/// <summary>
		/// Because only valid names reach the model, this value can differ from NameTBSM.Text while
		/// the typed name is invalid.
		/// </summary>
		public string ValidatedName
		{
			get => Model.Name;
		}

		/// <summary>
		/// Restores an undo/redo state to the matching manager, runs it through the same model
		/// update as typing, and focuses that field. Unknown targets are ignored.
		/// </summary>
		void IStateSetter<TextBoxState>.SetState(object targetId, TextBoxState stateInfo)
		{
			if (ReferenceEquals(targetId, NameTBSM))
			{
				NameTBSM.SetState(stateInfo);
				ProcessNameChange(NameTBSM.Text);
				FocusOnName();
				return;
			}

			if (ReferenceEquals(targetId, DescriptionTBSM))
			{
				DescriptionTBSM.SetState(stateInfo);
				ProcessDescriptionChange(DescriptionTBSM.Text);
				FocusOnDescription();
				return;
			}
		}

		internal ISelectionChoice Model { get; }

		/// <summary>
		/// ParentEditionContext is set in the initializer before ValidateName runs, because the
		/// uniqueness check reads Datatype.AvailableChoices through it.
		/// </summary>
		internal static SelectionChoiceVM Create(ISelectionChoice model, SelectionAttributeDatatypeVM datatype)
		{
			SelectionChoiceVM choice = new SelectionChoiceVM(model)
			{
				ParentEditionContext = datatype
			};

			choice.ValidateName(model.Name);
			return choice;
		}

		/// <summary>
		/// Selecting the whole suggested name means the user's first keystrokes replace it.
		/// </summary>
		internal void OnCreated()
		{
			NameTBSM.CaretIndex = 0;
			NameTBSM.SelectionStart = 0;
			NameTBSM.SelectionLength = NameTBSM.Text.Length;
			NameSetFocus.Activate();
		}

		protected override string TraceInfo => $"Id: {Id}, ValidatedName: {ValidatedName}, {base.TraceInfo}";
		private SelectionAttributeDatatypeVM Datatype => (SelectionAttributeDatatypeVM)ParentEditionContext;

		public DelegateTrigger NameSetFocus { get; } = new DelegateTrigger();
		public DelegateTrigger DescriptionSetFocus { get; } = new DelegateTrigger();

		private SelectionChoiceVM(ISelectionChoice model)
		{
			Model = model;
			Id = model.Id;
			NameTBSM = new TextBoxStateManager(model.Name);
			DescriptionTBSM = new TextBoxStateManager(model.Description ?? string.Empty);
			NameTBSM.TextChanged += OnNameChangedEvent;
			DescriptionTBSM.TextChanged += OnDescriptionChangedEvent;
		}

		private void OnNameChangedEvent(TextBoxStateManager sender, TextBoxStateChangedEventArgs e)
		{
			// Register only records the action and does not run it, since the text box already
			// shows the new text.
			ActionManager.Register(new UpdateStateAction<TextBoxState>(this, NameTBSM, e.OldState, e.NewState, $"Edit selection choice name"));
			ProcessNameChange(e.NewState.Text);
		}

		private void ProcessNameChange(string name)
		{
			if (ValidateName(name))
			{
				Model.Name = name;
				OnPropertyChanged(nameof(ValidatedName));
			}
		}

		/// <summary>
		/// The error is stored under the NameTBSM key, and a null result clears any earlier name
		/// error.
		/// </summary>
		private bool ValidateName(string name)
		{
			DocumentErrorInfo error = GetNameValidationError(name);
			ErrorManager.SetError(nameof(NameTBSM), error);
			return error is null;
		}

		/// <summary>
		/// The checks run in order. "  Red" fails the trim check. "red" fails the uniqueness check
		/// if another choice's ValidatedName is "Red"; that comparison uses the other choices'
		/// committed names, not their typed text.
		/// </summary>
		private DocumentErrorInfo GetNameValidationError(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				return new DocumentErrorInfo(ErrorManager, Models.Issues.EIssueSeverity.Error, "Selection choice name cannot be empty", "Name cannot be empty", FocusOnName);
			}

			if (name != name.Trim())
			{
				return new DocumentErrorInfo(ErrorManager, Models.Issues.EIssueSeverity.Error, "Selection choice name cannot start or end with spaces", "Name cannot start or end with spaces", FocusOnName);
			}

			foreach (SelectionChoiceVM c in Datatype.AvailableChoices)
			{
				if (!ReferenceEquals(c, this) && string.Equals(c.ValidatedName, name, StringComparison.OrdinalIgnoreCase))
				{
					return new DocumentErrorInfo(ErrorManager, Models.Issues.EIssueSeverity.Error, "Selection choice name must be unique", "Name must be unique", FocusOnName);
				}
			}

			return null;
		}

		private void OnDescriptionChangedEvent(TextBoxStateManager sender, TextBoxStateChangedEventArgs e)
		{
			ActionManager.Register(new UpdateStateAction<TextBoxState>(this, DescriptionTBSM, e.OldState, e.NewState, $"Edit selection choice '{ValidatedName}' description"));
			ProcessDescriptionChange(e.NewState.Text);
		}

		/// <summary>
		/// Descriptions are not validated, so any text, including empty text, goes straight to the
		/// model.
		/// </summary>
		private void ProcessDescriptionChange(string description)
		{
			Model.Description = description;
		}

		private void FocusOnName()
		{
			ParentEditionContext.BringIntoView(this);
			NameSetFocus.Activate();
		}

		private void FocusOnDescription()
		{
			ParentEditionContext.BringIntoView(this);
			DescriptionSetFocus.Activate();
		}

	}
}
