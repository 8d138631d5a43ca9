/*
 * Base for attribute datatypes. It owns exactly one config, created from a datatype enum either
 * with defaults or from XML, and exposes it read-only through Config. Saving is delegated to the
 * config, and the config is disposed together with this object. Subclasses supply the identity.
 */
using System.Xml.Linq;
using PelteRa.Models.Common.Attributes.Datatypes.Configs.Implementation;
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.Models.Common.Identification;
using Utilities.DotNet.Observables;

namespace PelteRa.Models.Common.Attributes.Datatypes.Implementation;

internal abstract class AttributeDatatype : ObservableDisposableObject, IAttributeDatatype
{
	private const string OBJECT_TYPE_ID = "ADT";
	private protected readonly AttributeDatatypeConfig m_config;

	/// <summary>
	/// Built anew on each read from the fixed "ADT" prefix and the subclass's UniqueId.
	/// </summary>
	public ReferenceId ReferenceId => new ReferenceId(OBJECT_TYPE_ID, UniqueId);

	public abstract Guid UniqueId { get; }

	public abstract IIdentifiable? IdContext { get; }

	public IAttributeDatatypeConfig Config => m_config;

	internal virtual void SaveTo(System.Xml.Linq.XElement targetXElement)
	{
		m_config.SaveTo(targetXElement);
	}

	protected AttributeDatatype(EAttributeDataType type)
	{
		m_config = AttributeDatatypeConfig.CreateDefault(type);
	}

	protected AttributeDatatype(XElement sourceXElement, EAttributeDataType type)
	{
		m_config = AttributeDatatypeConfig.LoadFrom(sourceXElement, type);
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			m_config.Dispose();
		}
		base.Dispose(disposing);
	}
}
