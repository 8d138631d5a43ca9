/*
 * Wraps a real-number attribute for the editor. It exposes the attribute's bounds and forwards
 * bound changes from the model as property notifications, while value handling comes from the
 * generic double base.
 */
using PelteRa.Models.Common.Attributes.Values;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.AttributeValues;

/// <summary>
/// View model for real attribute values.
/// </summary>
public sealed class RealAttributeValueVM : AttributeValueVM<double>
{
	#region Public Properties
	public double MinValue => Model.MinValue;
	public double MaxValue => Model.MaxValue;
	#endregion
	#region Constructors

	internal RealAttributeValueVM(IRealAttributeValue model) : base(model)
	{ }

	#endregion
	/// <summary>
	/// Formatted with the current culture, so 1.5 becomes "1,5" under a culture that uses a decimal
	/// comma.
	/// </summary>
	internal override string GetSearchText() => Value.ToString(System.Globalization.CultureInfo.CurrentCulture);

	#region Protected Methods

	private protected override void OnModelPropertyChangedEvent(string propertyName)
	{
		switch (propertyName)
		{
			default:
				break;
			case nameof(IRealAttributeValue.MinValue):
				OnPropertyChanged(nameof(MinValue));
				break;
			case nameof(IRealAttributeValue.MaxValue):
				OnPropertyChanged(nameof(MaxValue));
				break;
		}
	}
	#endregion
	#region Private Properties

	private IRealAttributeValue Model => (IRealAttributeValue)base.Model!;

	#endregion
}
