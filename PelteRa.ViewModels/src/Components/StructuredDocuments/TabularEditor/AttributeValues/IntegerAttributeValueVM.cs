using PelteRa.Models.Common.Attributes.Values;
using System.Globalization;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.AttributeValues;

/// <summary>
/// Defines a value view model for a structured document item element attribute representing an integer
/// </summary>
public sealed class IntegerAttributeValueVM : AttributeValueVM<int>
	{
	#region Properties

	/// <summary>
	/// Gets the value's minimum value
	/// </summary>
	public int MinValue => Model.MinValue;

	/// <summary>
	/// Gets the value's maximum value
	/// </summary>
	public int MaxValue => Model.MaxValue;

	/// <summary>
	/// Gets the attribute value model
	/// </summary>
	private new IIntegerAttributeValue Model => (IIntegerAttributeValue)base.Model;

	#endregion

	#region Construction

	/// <summary>
	/// Initializes a new instance of the IntegerAttributeValueVM class
	/// </summary>
	/// <param name="model">Underlying model</param>
	internal IntegerAttributeValueVM(IIntegerAttributeValue model)
		: base(model)
		{ }

	#endregion

	#region Methods

	/// <summary>
	/// Gets the value as search text : its current value in the current culture
	/// </summary>
	/// <returns>The value's current value as text</returns>
	internal override string GetSearchText()
		{
		// Search uses the current culture, so a digit-grouped integer matches as it appears on
		// screen.
		return Value.ToString(CultureInfo.CurrentCulture);
		}

	/// <summary>
	/// Called when the underlying model notifies that one of its properties has changed
	/// </summary>
	/// <param name="propertyName">Name of the notified property</param>
	private protected override void OnModelPropertyChangedEvent(string propertyName)
		{
		// Bounds can change on the model while the cell is open, so the editor is told to re-read
		// its limits.
		if (propertyName == nameof(Model.MinValue))
			{
			OnPropertyChanged(nameof(MinValue));
			}
		else if (propertyName == nameof(Model.MaxValue))
			{
			OnPropertyChanged(nameof(MaxValue));
			}
		}

	#endregion
	}
