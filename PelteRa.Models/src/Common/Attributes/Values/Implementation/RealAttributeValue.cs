using System.Globalization;
using System.Xml.Linq;
using Utilities.DotNet.XML;
using PelteRa.Models.Common.Attributes.Definitions;

namespace PelteRa.Models.Common.Attributes.Values.Implementation;

/// <summary>
/// Real attribute value; the bounds come from the definition on every read.
/// </summary>
internal sealed class RealAttributeValue : AttributeValue<double>, IRealAttributeValue
{
	#region Public properties

	public new IRealAttributeDefinition Definition => (IRealAttributeDefinition) base.Definition;
	public double MinValue => Definition.MinValue;

	public double MaxValue => Definition.MaxValue;

	#endregion

	#region Construction and destruction

	/// <exception cref="ArgumentNullException"><paramref name="definition" /> is <see langword="null" />.</exception>
	internal RealAttributeValue(IAttributeDefinition definition)
		: base(definition)
	{
	}

	internal RealAttributeValue(RealAttributeValue other)
		: base(other.Definition, other.Value)
	{
	}

	/// <exception cref="ArgumentNullException"><paramref name="sourceElement" /> or <paramref name="definition" /> is <see langword="null" />.</exception>
	/// <exception cref="XmlFileProcessingException">Unable to process the contents of the element.</exception>
	internal RealAttributeValue(XElement sourceElement, IAttributeDefinition definition)
		: base(definition, LoadValueFrom(sourceElement))
	{
	}

	#endregion

	#region Internal methods

	/// <exception cref="ArgumentNullException"><paramref name="targetElement" /> is <see langword="null" />.</exception>
	internal override void SaveTo(XElement targetElement)
	{
		base.SaveTo(targetElement);
		// The invariant culture keeps the decimal separator fixed, so for example 1.5 never saves
		// as "1,5" under a comma locale.
		targetElement.SetAttributeValue(VALUE_ATTRNAME, Value.ToString(CultureInfo.InvariantCulture));
	}

	#endregion

	#region Private methods

	/// <summary>
	/// Both bounds are forwarded as their own property-changed notifications, in the same way as
	/// the integer value.
	/// </summary>
	private protected override bool OnDefinitionPropertyChangedEvent(string propertyName)
	{
		if (propertyName == nameof(MinValue))
		{
			OnPropertyChanged(nameof(MinValue));
			return true;
		}

		if (propertyName == nameof(MaxValue))
		{
			OnPropertyChanged(nameof(MaxValue));
			return true;
		}

		return false;
	}

	/// <exception cref="ArgumentNullException"><paramref name="sourceElement" /> is <see langword="null" />.</exception>
	/// <exception cref="XmlFileProcessingException">Unable to process the contents of the element.</exception>
	private static double LoadValueFrom(XElement sourceElement)
	{
		// The attribute is mandatory, so an element without one fails to load instead of
		// defaulting to zero.
		return sourceElement.MandatoryAttributeDouble(VALUE_ATTRNAME);
	}

	#endregion
}
