using System.Xml.Linq;
using Utilities.DotNet.XML;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Definitions;

namespace PelteRa.Models.Common.Attributes.Values.Implementation;

/// <summary>
/// Date/time attribute value whose text form is written and read only through
/// DateTimeAttributeFormat, so both directions agree.
/// </summary>
internal sealed class DateTimeAttributeValue : AttributeValue<DateTime>, IDateTimeAttributeValue
{
	#region Public properties

	/// <summary>
	/// The cast succeeds only while the value is bound to a date/time definition; a definition of
	/// another type throws InvalidCastException.
	/// </summary>
	public new IDateTimeAttributeDefinition Definition => (IDateTimeAttributeDefinition) base.Definition;

	#endregion

	#region Construction and destruction

	/// <exception cref="ArgumentNullException"><paramref name="definition" /> is <see langword="null" />.</exception>
	internal DateTimeAttributeValue(IAttributeDefinition definition)
		: base(definition)
	{
	}

	/// <summary>
	/// Copy constructor; DateTime is a value type, so the copy shares no state with the source.
	/// </summary>
	internal DateTimeAttributeValue(DateTimeAttributeValue other)
		: base(other.Definition, other.Value)
	{
	}

	/// <exception cref="ArgumentNullException"><paramref name="sourceElement" /> or <paramref name="definition" /> is <see langword="null" />.</exception>
	/// <exception cref="XmlFileProcessingException">Unable to process the contents of the element.</exception>
	internal DateTimeAttributeValue(XElement sourceElement, IAttributeDefinition definition)
		: base(definition, LoadValueFrom(sourceElement))
	{
	}

	#endregion

	#region Internal methods

	/// <exception cref="ArgumentNullException"><paramref name="targetElement" /> is <see langword="null" />.</exception>
	internal override void SaveTo(XElement targetElement)
	{
		base.SaveTo(targetElement);
		// The base attributes are written first, and then the value attribute is set, replacing
		// any earlier value attribute on the element.
		targetElement.SetAttributeValue(VALUE_ATTRNAME, DateTimeAttributeFormat.Serialize(Value));
	}

	#endregion

	#region Private methods

	/// <exception cref="ArgumentNullException"><paramref name="sourceElement" /> is <see langword="null" />.</exception>
	/// <exception cref="XmlFileProcessingException">Unable to process the contents of the element.</exception>
	private static DateTime LoadValueFrom(XElement sourceElement)
	{
		// A missing attribute is handed to TryParseStored as well, so whether an absent value
		// loads depends on that parser and not on this method.
		string text = sourceElement.OptionalAttribute(VALUE_ATTRNAME);
		if (!DateTimeAttributeFormat.TryParseStored(text, out var value))
			throw new XmlFileProcessingException($"Invalid date/time value '{text}'", sourceElement);

		return value;
	}

	#endregion
}
