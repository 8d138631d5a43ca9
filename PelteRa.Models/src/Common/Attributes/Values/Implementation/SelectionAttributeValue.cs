/*
 * Stores the value of a selection attribute as an ISelectionValue tied to a selection attribute
 * definition. Loading reads the mandatory, normalized "value" attribute and builds a
 * SelectionValue from it, using the definition's multi-selection flag and datatype configuration.
 * Any failure while building the value becomes an XmlFileProcessingException pointing at the
 * source element, and saving writes the value back in its stored form.
 */
using System.Xml.Linq;
using Utilities.DotNet;
using Utilities.DotNet.XML;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Datatypes.Implementation;
using PelteRa.Models.Common.Attributes.Definitions;

namespace PelteRa.Models.Common.Attributes.Values.Implementation;

internal sealed class SelectionAttributeValue : AttributeValue<ISelectionValue>, ISelectionAttributeValue
{
	#region Public properties

	public new ISelectionAttributeDefinition Definition => (ISelectionAttributeDefinition) base.Definition;

	#endregion

	#region Construction and destruction

	/// <exception cref="ArgumentNullException"><paramref name="definition" /> is <see langword="null" />.</exception>
	internal SelectionAttributeValue(IAttributeDefinition definition)
		: base(definition)
	{
	}

	/// <summary>
	/// Passes other.Value on as it is; no new SelectionValue is built here.
	/// </summary>
	internal SelectionAttributeValue(SelectionAttributeValue other)
		: base(other.Definition, other.Value)
	{
	}

	/// <exception cref="ArgumentNullException"><paramref name="sourceElement" /> or <paramref name="definition" /> is <see langword="null" />.</exception>
	/// <exception cref="XmlFileProcessingException">Unable to process the contents of the element.</exception>
	internal SelectionAttributeValue(XElement sourceElement, IAttributeDefinition definition)
		: base(definition, LoadValueFrom(sourceElement, definition))
	{
	}

	#endregion

	#region Internal methods

	/// <exception cref="ArgumentNullException"><paramref name="targetElement" /> is <see langword="null" />.</exception>
	internal override void SaveTo(XElement targetElement)
	{
		base.SaveTo(targetElement);
		// The cast requires Value to be a SelectionValue instance, which is the type LoadValueFrom
		// creates.
		targetElement.SetAttributeValue(VALUE_ATTRNAME, ((SelectionValue) Value).GetValueToStore());
	}

	#endregion

	#region Private methods

	private protected override bool OnDefinitionPropertyChangedEvent(string propertyName)
	{
		// nameof gives the plain name "AllowEmpty"; that change is reported as handled without
		// raising an event of its own, and every other name returns false.
		return propertyName == nameof(Definition.AllowEmpty);
	}

	/// <exception cref="XmlFileProcessingException">Unable to process the contents of the element.</exception>
	private static ISelectionValue LoadValueFrom(XElement sourceElement, IAttributeDefinition definition)
	{
		// The cast requires the definition passed in to be a selection definition.
		var selectionDefinition = (ISelectionAttributeDefinition)definition;
		string storedValue = sourceElement.MandatoryAttribute(VALUE_ATTRNAME, normalize: true);
		try
		{
			// Parsing depends on the definition: the same stored text is read as single or
			// multiple selection according to IsMultiSelection.
			return new SelectionValue(storedValue, selectionDefinition.IsMultiSelection, selectionDefinition.DatatypeConfig);
		}
		catch (Exception ex)
		{
			// Keeps the original message and inner exception and attaches the element, so load
			// errors point to their XML location.
			throw new XmlFileProcessingException(ex.Message, sourceElement, ex);
		}
	}

	#endregion
}
