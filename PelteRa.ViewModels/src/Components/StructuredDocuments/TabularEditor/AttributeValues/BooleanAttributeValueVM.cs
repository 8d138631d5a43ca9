using PelteRa.Models.Common.Attributes.Values;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.AttributeValues;

/// <summary>
/// Defines a value view model for a structured document item element attribute representing a boolean
/// </summary>
public sealed class BooleanAttributeValueVM : AttributeValueVM<bool>
	{
	#region Construction

	/// <summary>
	/// Initializes a new instance of the BooleanAttributeValueVM class
	/// </summary>
	/// <param name="model">Underlying model</param>
	internal BooleanAttributeValueVM(IBooleanAttributeValue model)
		: base(model)
		{ }

	#endregion
	}
