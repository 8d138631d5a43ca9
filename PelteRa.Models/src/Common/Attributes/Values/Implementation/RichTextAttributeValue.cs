using System.Xml.Linq;
using Utilities.DotNet.XML;
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.Models.Common.RichText;

namespace PelteRa.Models.Common.Attributes.Values.Implementation;

/// <summary>
/// Rich text value; the section is a mutable reference object, so copies must not share it.
/// </summary>
internal sealed class RichTextAttributeValue : AttributeValue<RichTextSection>, IRichTextAttributeValue
{
	#region Public properties

	public new IRichTextAttributeDefinition Definition => (IRichTextAttributeDefinition) base.Definition;

	#endregion

	#region Construction and destruction

	/// <exception cref="ArgumentNullException"><paramref name="definition" /> is <see langword="null" />.</exception>
	internal RichTextAttributeValue(IAttributeDefinition definition)
		: base(definition)
	{
	}

	/// <summary>
	/// The section is deep-copied by serializing it, so editing the copy leaves the source section
	/// unchanged.
	/// </summary>
	internal RichTextAttributeValue(RichTextAttributeValue other)
		: base(other.Definition, Copy(other.Value))
	{
	}

	/// <exception cref="ArgumentNullException"><paramref name="sourceElement" /> or <paramref name="definition" /> is <see langword="null" />.</exception>
	/// <exception cref="XmlFileProcessingException">Unable to process the contents of the element.</exception>
	internal RichTextAttributeValue(XElement sourceElement, IAttributeDefinition definition)
		: base(definition, LoadValueFrom(sourceElement))
	{
	}

	#endregion

	#region Internal methods

	/// <exception cref="ArgumentNullException"><paramref name="targetElement" /> is <see langword="null" />.</exception>
	internal override void SaveTo(XElement targetElement)
	{
		base.SaveTo(targetElement);
		// An empty section writes no value element, and loading that back yields a new empty
		// section.
		if (Value.Blocks.Count > 0)
		{
			var valueElement = new XElement(VALUE_TAGNAME);
			targetElement.Add(valueElement);

			// Compacting changes the live Value before it is saved, so saving also normalizes the
			// in-memory contents.
			Value.CompactContents();
			Value.SaveTo(valueElement);
		}
	}

	#endregion

	#region Private methods

	/// <summary>
	/// The section is copied by an XML round trip through SaveTo and the loading constructor, so
	/// the copy is only as complete as that serialization.
	/// </summary>
	private static RichTextSection Copy(RichTextSection section)
	{
		var element = new XElement(VALUE_TAGNAME);
		section.SaveTo(element);
		return new RichTextSection(element);
	}

	/// <exception cref="ArgumentNullException"><paramref name="sourceElement" /> is <see langword="null" />.</exception>
	/// <exception cref="XmlFileProcessingException">Unable to process the contents of the element.</exception>
	private static RichTextSection LoadValueFrom(XElement sourceElement)
	{
		XElement? valueElement = sourceElement.OptionalUniqueElement(VALUE_TAGNAME);
		// An absent value element gives an empty section, never null.
		return valueElement is not null ? new RichTextSection(valueElement) : new RichTextSection();
	}

	#endregion
}
