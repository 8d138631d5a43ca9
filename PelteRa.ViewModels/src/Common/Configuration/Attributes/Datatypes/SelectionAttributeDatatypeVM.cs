/*
 * View model for a selection attribute datatype that manages the list of choices and its undoable
 * edits. The constructor wraps every model choice in a SelectionChoiceVM and selects the first
 * one. The choices are shown through a default collection view sorted by Id. Adding and removing
 * choices runs through undoable actions, which call back into AddSelectionChoice and
 * RemoveSelectionChoice to keep the view-model list and the model config in step. Removing a
 * choice that is still in use first asks the user for a replacement choice. The worst issue
 * severity of the choices is added to this datatype's own severity, and the model's validation
 * status is reported as a document error.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Issues;
using PelteRa.Services.Configuration;
using PelteRa.ViewModels.Common.Configuration.Actions;
using PelteRa.ViewModels.Common.Configuration.Attributes.Definitions;
using PelteRa.ViewModels.Common.Configuration.Elements;
using PelteRa.ViewModels.Common.EditionContexts;
using PelteRa.ViewModels.Common.Errors;
using PelteRa.ViewModels.Utils;
using Utilities.DotNet;
using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.Services;
using Utilities.DotNet.UndoRedo;
using Utilities.DotNet.UndoRedo.Generators;
using Utilities.DotNet.WPF.Commands;

namespace PelteRa.ViewModels.Common.Configuration.Attributes.Datatypes
{
	public sealed class SelectionAttributeDatatypeVM : AttributeDatatypeVM, IEditionContextContainer, IUndoRedoManagedObject
	{
		public const string DEFAULT_NEW_CHOICE_NAME = "New Choice";

		public IObservableReadOnlyCollection<SelectionChoiceVM> AvailableChoices => m_availableChoices;

		public SelectionChoiceVM SelectedChoice
		{
			get => m_selectedChoice;
			set
			{
				if (Equals(m_selectedChoice, value))
				{
					return;
				}

				m_selectedChoice = value;
				OnSelectedChoiceChanged();
				OnPropertyChanged(nameof(SelectedChoice));
			}
		}

		/// <summary>
		/// Combines this datatype's own severity with the worst severity among its choices.
		/// OnChoicePropertyChangedEvent re-raises this property whenever a choice's severity
		/// changes.
		/// </summary>
		public override EIssueSeverity? HighestIssueSeverity
		{
			get => IssueSeverityHelper.GetHighestSeverity(base.HighestIssueSeverity, m_availableChoices.HighestIssueSeverity());
		}

		public ICommand AddChoiceCommand { get; }
		public IDelegateCommand RemoveChoiceCommand { get; }

		public bool AllowEmpty
		{
			get => ModelConfig.AllowEmpty;
			set
			{
				if (ModelConfig.AllowEmpty == value)
				{
					return;
				}

				ModelConfig.AllowEmpty = value;
				OnPropertyChanged(nameof(AllowEmpty));
			}
		}

		/// <summary>
		/// Only AllowEmpty is undoable through the indexer. The (bool) cast in the setter throws if
		/// it is given null.
		/// </summary>
		object IUndoRedoManagedObject.this[string propertyName]
		{
			get => propertyName switch
			{
				nameof(AllowEmpty) => AllowEmpty,
				_ => null
			};

			set
			{
				switch (propertyName)
				{
					case nameof(AllowEmpty):
						AllowEmpty = (bool)value;
						break;
				}
			}
		}

		/// <summary>
		/// Selecting the child choice first makes its details visible, then the request is passed
		/// up the parent chain.
		/// </summary>
		public void BringIntoView(IEditionContext child)
		{
			if (child is SelectionChoiceVM choice)
			{
				SelectedChoice = choice;
			}

			ParentEditionContext.BringIntoView(this);
		}

		/// <summary>
		/// Each choice has this object as its parent, so a parent update is passed on to every
		/// choice.
		/// </summary>
		public override void OnParentEditionContextUpdated()
		{
			base.OnParentEditionContextUpdated();
			foreach (SelectionChoiceVM c in m_availableChoices)
			{
				c.OnParentEditionContextUpdated();
			}
		}

		private readonly ObservableCollection<SelectionChoiceVM> m_availableChoices = new ObservableCollection<SelectionChoiceVM>();
		private readonly ManagedObjectActionGenerator m_actionGeneratorAllowEmpty;
		private SelectionChoiceVM m_selectedChoice;

		/// <summary>
		/// The order matters. RemoveChoiceCommand must exist before SelectedChoice is assigned,
		/// because the setter calls RemoveChoiceCommand.RaiseCanExecuteChanged without a null
		/// check. Validation runs once at the end so the initial model state is reported.
		/// </summary>
		internal SelectionAttributeDatatypeVM(IAttributeDatatype model)
			: base(model)
		{
			AddChoiceCommand = new DelegateCommand(CreateChoice);
			// Removal is enabled only while editing is allowed, a choice is selected and at least
			// two choices exist. With a single choice the command stays disabled, so the last
			// choice cannot be removed.
			RemoveChoiceCommand = new DelegateCommand(RemoveSelectedChoice, () => IsEditingEnabled && m_selectedChoice is not null && m_availableChoices.Count > 1);
			m_actionGeneratorAllowEmpty = new ManagedObjectActionGenerator(this, nameof(AllowEmpty), values => $"Edit attribute '{Name}' allow no selection");
			foreach (ISelectionChoice c in ModelConfig.AvailableChoices)
			{
				AddChoice(SelectionChoiceVM.Create(c, this));
			}

			AvailableChoicesView.SortDescriptions.Add(new SortDescription(nameof(SelectionChoiceVM.Id), ListSortDirection.Ascending));
			SelectedChoice = m_availableChoices.FirstOrDefault();

			ModelConfig.PropertyChanged += OnModelConfigPropertyChangedEvent;
			UpdateChoicesValidation();
		}

		/// <summary>
		/// The view-model list and the selection are updated first, then the model config receives
		/// the new choice.
		/// </summary>
		internal void AddSelectionChoice(SelectionChoiceVM choice)
		{
			AddChoice(choice);
			SelectedChoice = choice;
			ModelConfig.AddChoice(choice.Model);
		}

		internal void RemoveSelectionChoice(SelectionChoiceVM choice)
		{
			RemoveChoice(choice);
			ModelConfig.RemoveChoice(choice.Model);
		}

		/// <summary>
		/// Handlers on the choices are removed on both dispose paths. The choices themselves are
		/// disposed and cleared only on explicit disposal.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (Model is not null)
			{
				ModelConfig.PropertyChanged -= OnModelConfigPropertyChangedEvent;
			}

			foreach (SelectionChoiceVM choice in m_availableChoices)
			{
				choice.PropertyChanged -= OnChoicePropertyChangedEvent;
			}

			if (disposing)
			{
				m_actionGeneratorAllowEmpty.Dispose();
				m_availableChoices.DisposeAll();
				m_availableChoices.Clear();
			}

			base.Dispose(disposing);
		}

		/// <summary>
		/// GetDefaultView returns the same view each time for the same collection, so the sort
		/// description added in the constructor stays in effect for Refresh.
		/// </summary>
		private ICollectionView AvailableChoicesView => CollectionViewSource.GetDefaultView(AvailableChoices);

		/// <summary>
		/// The suggested name is checked against the committed names (ValidatedName), not text
		/// still being typed. The action is registered and done, and only then does OnCreated
		/// select the name text for editing.
		/// </summary>
		private void CreateChoice()
		{
			IEnumerable<string> existingChoicesNames = m_availableChoices.Select(c => c.ValidatedName);
			string name = NameHelper.SuggestUniqueName(DEFAULT_NEW_CHOICE_NAME, existingChoicesNames);
			SelectionChoiceVM newChoice = SelectionChoiceVM.Create(ModelConfig.CreateChoice(name), this);
			ActionManager.RegisterAndDo(new AddSelectionChoiceAction(newChoice, this));
			newChoice.OnCreated();
		}

		/// <summary>
		/// The guard repeats the command's CanExecute conditions in case the method is called
		/// directly.
		/// </summary>
		private void RemoveSelectedChoice()
		{
			SelectionChoiceVM choice = SelectedChoice;
			if (choice is null || m_availableChoices.Count <= 1)
			{
				return;
			}

			// The attribute definition and element type are found through the parent chain. If
			// either is missing, no stored values are counted.
			ISelectionAttributeDefinition attributeDefinition = (ParentEditionContext as AttributeDefinitionVM)?.Model as ISelectionAttributeDefinition;
			ElementTypeConfigVM elementType = (ParentEditionContext as AttributeDefinitionVM)?.ParentEditionContext as ElementTypeConfigVM;
			IReadOnlyList<ISelectionAttributeValue> associatedValues = attributeDefinition is null || elementType is null
				? Array.Empty<ISelectionAttributeValue>()
				: elementType.GetSelectionValues(attributeDefinition);

			// Example: if 2 of the stored values include this choice and the initial value does
			// too, associatedUsages is 3 and the replacement dialog opens.
			int associatedUsages = associatedValues.Count(v => v.Value.SelectedChoices.Contains(choice.Model)) +
				(attributeDefinition?.InitialValue.SelectedChoices.Contains(choice.Model) == true ? 1 : 0);

			ISelectionChoice replacement = null;
			if (associatedUsages > 0)
			{
				ISelectionChoiceReplacementDialog replacementDialog = ServiceProvider.GetGlobalService<ISelectionChoiceReplacementDialogCreator>().CreateDialog(Name, choice.Model, ModelConfig.AvailableChoices.ToList(), associatedUsages);
				// Cancelling the dialog, or a null result, leaves the choice in place and records
				// no action.
				if (!replacementDialog.ShowDialog().GetValueOrDefault())
				{
					return;
				}

				replacement = replacementDialog.Replacement;
			}

			ActionManager.RegisterAndDo(new RemoveSelectionChoiceAction(choice, this, attributeDefinition, associatedValues, replacement));
		}

		private void OnSelectedChoiceChanged()
		{
			RemoveChoiceCommand.RaiseCanExecuteChanged();
		}

		private void AddChoice(SelectionChoiceVM choice)
		{
			m_availableChoices.Add(choice);
			choice.PropertyChanged += OnChoicePropertyChangedEvent;
			RemoveChoiceCommand?.RaiseCanExecuteChanged();
		}

		/// <summary>
		/// If the removed choice was selected, the first remaining choice is selected instead; if
		/// none remain, the selection becomes null.
		/// </summary>
		private void RemoveChoice(SelectionChoiceVM choice)
		{
			choice.PropertyChanged -= OnChoicePropertyChangedEvent;
			m_availableChoices.Remove(choice);
			if (ReferenceEquals(SelectedChoice, choice))
			{
				SelectedChoice = m_availableChoices.FirstOrDefault();
			}

			RemoveChoiceCommand.RaiseCanExecuteChanged();
		}

		private void OnModelConfigPropertyChangedEvent(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(ISelectionAttributeDatatypeConfig.ValidationStatus))
			{
				UpdateChoicesValidation();
			}
		}

		/// <summary>
		/// The error is filed under AvailableChoices. Its navigation action uses ?. so it does not
		/// fail when no parent context is set.
		/// </summary>
		private void UpdateChoicesValidation()
		{
			DocumentErrorInfo error = null;
			IIssueInfo issue = ModelConfig.ValidationStatus;
			if (issue is not null)
			{
				error = new DocumentErrorInfo(ErrorManager, issue.Severity, $"Attribute '{Name}' has no choices", issue.Description, () =>
				{
					ParentEditionContext?.BringIntoView(this);
				}, issue.Description);
			}

			ErrorManager.SetError(nameof(AvailableChoices), error);
		}

		/// <summary>
		/// A change of Id refreshes the sorted view so the choice moves to its new position.
		/// </summary>
		private void OnChoicePropertyChangedEvent(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(SelectionChoiceVM.HighestIssueSeverity))
			{
				OnPropertyChanged(nameof(HighestIssueSeverity));
				return;
			}

			if (e.PropertyName == nameof(SelectionChoiceVM.Id))
			{
				AvailableChoicesView.Refresh();
				return;
			}

		}

		private ISelectionAttributeDatatypeConfig ModelConfig => (ISelectionAttributeDatatypeConfig)Model.Config;
	}
}
