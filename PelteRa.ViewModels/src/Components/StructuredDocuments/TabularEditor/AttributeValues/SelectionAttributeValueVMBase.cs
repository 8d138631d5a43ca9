/*
 * Shared base for the single- and multi-selection view models. It exposes the model's available
 * choices and whether an empty selection is allowed. Changes to the definition's AllowEmpty flag
 * are relayed as a property notification plus an overridable hook. It subscribes to the definition
 * in the constructor and unsubscribes in Dispose.
 */
using System.ComponentModel;

using PelteRa.Models.Common.Attributes.Values;
using PelteRa.ViewModels.Common.Errors;

using Utilities.DotNet.Collections.Observables;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.AttributeValues;

/// <summary>
/// Base view model for selection attribute values.
/// </summary>
public abstract class SelectionAttributeValueVMBase : AttributeValueVM
{
	public IObservableReadOnlyCollection<PelteRa.Models.Common.Attributes.Datatypes.ISelectionChoice> AvailableChoices => Model.Value.AvailableChoices;

	public bool AllowsEmpty => Model.Definition.AllowEmpty;

	private protected SelectionAttributeValueVMBase(ISelectionAttributeValue model) : base(model)
	{
		Model.Definition.PropertyChanged += OnDefinitionPropertyChangedEvent;
	}

	#region Private Properties

	private protected ISelectionAttributeValue Model => (ISelectionAttributeValue)base.Model;

	#endregion
	#region Protected Methods
	/// <summary>
	/// Runs after the AllowsEmpty notification has been raised; the default does nothing.
	/// </summary>
	private protected virtual void OnAllowEmptyChanged() { }

	#endregion

	#region IDisposable Implementation

	protected override void Dispose(bool disposing)
	{
		if (Model != null)
		{
			Model.Definition.PropertyChanged -= OnDefinitionPropertyChangedEvent;
		}
		base.Dispose(disposing);
	}

	#endregion
	#region Private Methods

	private void OnDefinitionPropertyChangedEvent(object? sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(PelteRa.Models.Common.Attributes.Definitions.ISelectionAttributeDefinition.AllowEmpty))
		{
			OnPropertyChanged(nameof(AllowsEmpty));
			OnAllowEmptyChanged();
		}
	}

	#endregion
}
