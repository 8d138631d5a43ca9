/*
 * Base of the attribute datatype configurations. Each subclass reports its EAttributeDataType and
 * whether it still holds default settings, and writes its settings into an XML element. Two static
 * factories map a datatype enum to its concrete config, built either with defaults or from XML.
 * The private protected constructor limits subclasses to this assembly.
 */
using System.ComponentModel;
using System.Xml.Linq;
using PelteRa.Models.Common.RichText;
using Utilities.DotNet.Observables;

namespace PelteRa.Models.Common.Attributes.Datatypes.Configs.Implementation;

internal abstract class AttributeDatatypeConfig : ObservableDisposableObjectEx, IAttributeDatatypeConfig, INotifyPropertyChangedEx, INotifyPropertyChanged
{
	public abstract EAttributeDataType Type { get; }

	public abstract bool HasDefaultValues { get; }

	internal abstract void SaveTo(XElement targetElement);

	/// <summary>
	/// RichText, Boolean and DateTime get an UnconstrainedAttributeDatatypeConfig of their value
	/// type. An enum value outside the listed cases throws NotSupportedException.
	/// </summary>
	internal static AttributeDatatypeConfig CreateDefault(EAttributeDataType type)
	{
		return type switch
		{
			EAttributeDataType.Integer => new IntegerAttributeDatatypeConfig(), 
			EAttributeDataType.Real => new RealAttributeDatatypeConfig(), 
			EAttributeDataType.PlainText => new PlainTextAttributeDatatypeConfig(), 
			EAttributeDataType.RichText => new UnconstrainedAttributeDatatypeConfig<RichTextSection>(), 
			EAttributeDataType.Selection => new SelectionAttributeDatatypeConfig(), 
			EAttributeDataType.Boolean => new UnconstrainedAttributeDatatypeConfig<bool>(), 
			EAttributeDataType.DateTime => new UnconstrainedAttributeDatatypeConfig<DateTime>(), 
			EAttributeDataType.Computed => new ComputedAttributeDatatypeConfig(), 
			_ => throw new NotSupportedException($"Unsupported attribute type '{type}'"), 
		};
	}

	/// <summary>
	/// Only Integer, Real, PlainText, Selection and Computed are read from XML here. Every other
	/// type, including RichText, Boolean and DateTime, throws NotSupportedException.
	/// </summary>
	internal static AttributeDatatypeConfig LoadFrom(XElement sourceElement, EAttributeDataType type)
	{
		return type switch
		{
			EAttributeDataType.Integer => new IntegerAttributeDatatypeConfig(sourceElement), 
			EAttributeDataType.Real => new RealAttributeDatatypeConfig(sourceElement), 
			EAttributeDataType.PlainText => new PlainTextAttributeDatatypeConfig(sourceElement), 
			EAttributeDataType.Selection => new SelectionAttributeDatatypeConfig(sourceElement), 
			EAttributeDataType.Computed => new ComputedAttributeDatatypeConfig(sourceElement), 
			_ => throw new NotSupportedException($"Unsupported attribute type '{type}'"), 
		};
	}

	private protected AttributeDatatypeConfig()
	{
	}
}
