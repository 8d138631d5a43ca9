/*
 * Shares the multi-selection switch and the choice list among selection attribute definition view
 * models, routing a switch change through an undoable action.
 */
using Utilities.DotNet.Collections.Observables;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.ViewModels.Common.Configuration.Actions;
using PelteRa.ViewModels.Common.Configuration.Elements;

namespace PelteRa.ViewModels.Common.Configuration.Attributes.Definitions;

public abstract class SelectionAttributeDefinitionVMBase : AttributeDefinitionVM
{
	public IObservableReadOnlyCollection<ISelectionChoice> AvailableChoices => Model.InitialValue.AvailableChoices;

	public bool IsMultiSelection
	{
		get
		{
			return Model.IsMultiSelection;
		}
		set
		{
			// The action runs only when the value differs and the parent is an element type
			// config; otherwise nothing changes, and the notification below makes the bound view
			// read the model's unchanged value again.
			if (value != Model.IsMultiSelection && ParentEditionContext is ElementTypeConfigVM parentConfigVM)
			{
				ActionManager.RegisterAndDo(new SetMultiSelectionAction(this, parentConfigVM, value));
			}

			OnPropertyChanged(nameof(IsMultiSelection));
		}
	}

	private protected SelectionAttributeDefinitionVMBase(IAttributeDefinition model) : base(model)
	{
	}

	private protected ISelectionAttributeDefinition Model => (ISelectionAttributeDefinition)base.Model;
}
