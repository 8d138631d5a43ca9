/*
 * Mirrors a real attribute definition's minimum and maximum as read-only properties, relaying the
 * model's change notifications for them by name.
 */
using PelteRa.Models.Common.Attributes.Definitions;
using Utilities.DotNet.UndoRedo.Generators;

namespace PelteRa.ViewModels.Common.Configuration.Attributes.Definitions;

public sealed class RealAttributeDefinitionVM : AttributeDefinitionVM<double>
{
	public double MinValue => Model.MinValue;

	public double MaxValue => Model.MaxValue;

	internal RealAttributeDefinitionVM(IAttributeDefinition model) : base(model)
	{
	}

	private protected override void OnModelPropertyChangedEvent(string propertyName)
	{
		if (propertyName is nameof(MinValue))
		{
			OnPropertyChanged(nameof(MinValue));
		}
		else if (propertyName is nameof(MaxValue))
		{
			OnPropertyChanged(nameof(MaxValue));
		}
	}

	/// <summary>
	/// Casts this to the non-generic AttributeDefinitionVM to reach its Model, then narrows it to
	/// the real definition.
	/// </summary>
	private IRealAttributeDefinition Model => (IRealAttributeDefinition)((AttributeDefinitionVM)this).Model;
}
