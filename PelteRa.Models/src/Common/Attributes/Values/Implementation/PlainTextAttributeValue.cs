using System.Xml.Linq;
using Utilities.DotNet.XML;
using PelteRa.Models.Common.Attributes.Definitions;

namespace PelteRa.Models.Common.Attributes.Values.Implementation;

/// <summary>
/// Plain text value stored as the text of a child element; an empty value writes no element at all.
/// </summary>
internal sealed class PlainTextAttributeValue : AttributeValue<string>, IPlainTextAttributeValue
{
	#region Public properties

	public new IPlainTextAttributeDefinition Definition => (IPlainTextAttributeDefinition) base.Definition;
	/// <summary>
	/// The limit is read live from the definition.
	/// </summary>
	public int MaxLength => Definition.MaxLength;

	#endregion

	#region Construction and destruction

	/// <exception cref="ArgumentNullException"><paramref name="definition" /> is <see langword="null" />.</exception>
	internal PlainTextAttributeValue(IAttributeDefinition definition)
		: base(definition)
	{
	}

	internal PlainTextAttributeValue(PlainTextAttributeValue other)
		: base(other.Definition, other.Value)
	{
	}

	/// <exception cref="ArgumentNullException"><paramref name="sourceElement" /> or <paramref name="definition" /> is <see langword="null" />.</exception>
	/// <exception cref="XmlFileProcessingException">Unable to process the contents of the element.</exception>
	internal PlainTextAttributeValue(XElement sourceElement, IAttributeDefinition definition)
		: base(definition, LoadValueFrom(sourceElement))
	{
	}

	#endregion

	#region Internal methods

	/// <exception cref="ArgumentNullException"><paramref name="targetElement" /> is <see langword="null" />.</exception>
	internal override void SaveTo(XElement targetElement)
	{
		base.SaveTo(targetElement);

		// Null and empty text both save as no element, and a missing element loads as an empty
		// string, so null comes back as empty.
		if (!String.IsNullOrEmpty(Value))
			targetElement.Add(new XElement(VALUE_TAGNAME, Value));
	}

	#endregion

	#region Private methods

	/// <summary>
	/// Only MaxLength is forwarded; any other definition property is left to the base class.
	/// </summary>
	private protected override bool OnDefinitionPropertyChangedEvent(string propertyName)
	{
		if (propertyName == nameof(MaxLength))
		{
			OnPropertyChanged(nameof(MaxLength));
			return true;
		}

		return false;
	}

	/// <exception cref="ArgumentNullException"><paramref name="sourceElement" /> is <see langword="null" />.</exception>
	/// <exception cref="XmlFileProcessingException">Unable to process the contents of the element.</exception>
	private static string LoadValueFrom(XElement sourceElement)
	{
		// OptionalUniqueElement is used so that a repeated value element counts as malformed input
		// and not as silently ignored.
		XElement? element = sourceElement.OptionalUniqueElement(VALUE_TAGNAME);
		if (element != null)
		{
			// Markup inside the value element is refused instead of being flattened into text.
			if (element.HasElements)
				throw new XmlFileProcessingException("The XML element for plain text value has child elements.", element);

			return element.Value;
		}

		return String.Empty;
	}

	#endregion
}
