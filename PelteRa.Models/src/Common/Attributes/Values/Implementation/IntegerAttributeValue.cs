using System.Xml.Linq;
using Utilities.DotNet;
using Utilities.DotNet.XML;
using PelteRa.Models.Common.Attributes.Definitions;

namespace PelteRa.Models.Common.Attributes.Values.Implementation;

/// <summary>
/// Integer attribute value; the MinValue and MaxValue bounds are read through from the definition,
/// not stored here.
/// </summary>
internal sealed class IntegerAttributeValue : AttributeValue<int>, IIntegerAttributeValue
{
	#region Public properties

	/// <summary>
	/// The cast throws if the bound definition is not an integer definition.
	/// </summary>
	public new IIntegerAttributeDefinition Definition => (IIntegerAttributeDefinition) base.Definition;
	public int MinValue => Definition.MinValue;

	public int MaxValue => Definition.MaxValue;

	#endregion

	#region Construction and destruction

	/// <exception cref="ArgumentNullException"><paramref name="definition" /> is <see langword="null" />.</exception>
	internal IntegerAttributeValue(IAttributeDefinition definition)
		: base(definition)
	{
	}

	internal IntegerAttributeValue(IntegerAttributeValue other)
		: base(other.Definition, other.Value)
	{
	}

	/// <exception cref="ArgumentNullException"><paramref name="sourceElement" /> or <paramref name="definition" /> is <see langword="null" />.</exception>
	/// <exception cref="XmlFileProcessingException">Unable to process the contents of the element.</exception>
	internal IntegerAttributeValue(XElement sourceElement, IAttributeDefinition definition)
		: base(definition, LoadValueFrom(sourceElement))
	{
	}

	#endregion

	#region Internal methods

	/// <exception cref="ArgumentNullException"><paramref name="targetElement" /> is <see langword="null" />.</exception>
	internal override void SaveTo(XElement targetElement)
	{
		base.SaveTo(targetElement);
		// An int is written in its XML form, which does not depend on the culture.
		targetElement.SetAttributeValue(VALUE_ATTRNAME, Value);
	}

	#endregion

	#region Private methods

	/// <summary>
	/// The bound names re-raise on this value so that listeners on the value see changes to the
	/// bounds. Returning true marks the change as handled.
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
	private static int LoadValueFrom(XElement sourceElement)
	{
		// A decimal form such as "3.0" is refused here and not rounded, so a stored value is
		// always a whole number.
		return sourceElement.MandatoryAttributeInt(VALUE_ATTRNAME, EIntParseOptions.Default | EIntParseOptions.DisallowDecimals);
	}

	#endregion
}
