/*
 * A datatype that belongs to one attribute definition and takes that definition's identity instead
 * of having its own. It is created without an owner, and the owner is assigned once after
 * construction.
 */
using System.Xml.Linq;
using PelteRa.Models.Common.Attributes.Datatypes.Configs.Implementation;
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.Models.Common.Identification;
using Utilities.DotNet.Observables;

namespace PelteRa.Models.Common.Attributes.Datatypes.Implementation;

internal sealed class OwnedAttributeDatatype : AttributeDatatype
{
	private IAttributeDefinition? m_owner;

	/// <summary>
	/// Valid only after Owner is set; before that, IdContext is null and this read fails.
	/// </summary>
	public override Guid UniqueId => IdContext!.UniqueId;

	public override IIdentifiable? IdContext => Owner;

	public IAttributeDefinition? Owner
	{
		get => m_owner;
		// Setting the current owner again does nothing. Any other change after the first
		// assignment throws, and null is never accepted.
		internal set
		{
			if (Equals(m_owner, value))
			{
				return;
			}
			if (m_owner != null)
			{
				throw new InvalidOperationException("Owner can only be set once.");
			}
			if (value == null)
			{
				throw new ArgumentException("Owner cannot be set to null", "value");
			}
			m_owner = value;
			OnPropertyChanged("IdContext");
			OnPropertyChanged("UniqueId");
			OnPropertyChanged("Owner");
		}
	}

	public static OwnedAttributeDatatype CreateDefault(EAttributeDataType type)
	{
		return new OwnedAttributeDatatype(type);
	}

	internal static OwnedAttributeDatatype LoadFrom(XElement sourceElement, EAttributeDataType type)
	{
		return new OwnedAttributeDatatype(sourceElement, type);
	}

	private OwnedAttributeDatatype(EAttributeDataType type)
		: base(type)
	{
	}

	private OwnedAttributeDatatype(XElement sourceXElement, EAttributeDataType type)
		: base(sourceXElement, type)
	{
	}
}
