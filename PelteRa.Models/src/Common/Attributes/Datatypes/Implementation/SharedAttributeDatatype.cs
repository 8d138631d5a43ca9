/*
 * A datatype with its own Guid, name and description, tied to the owner passed in when it is
 * loaded. It is only built from XML: the mandatory "type" attribute selects the config, and "id"
 * supplies the Guid. Name and description live in a wrapped NamedObjectWithDescription, and this
 * class raises their changes as its own.
 */
using System.Xml.Linq;
using PelteRa.Models.Common.Elements;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Common.Naming.Implementation;
using Utilities.DotNet.Naming;
using Utilities.DotNet.XML;
using static Utilities.DotNet.XML.XmlUtilities;

namespace PelteRa.Models.Common.Attributes.Datatypes.Implementation;

internal sealed class SharedAttributeDatatype : AttributeDatatype, ISharedAttributeDatatype, IAttributeDatatype, INestedIdentifiable, IIdentifiable
{
	private const string ID_ATTRNAME = "id";

	private const string TYPE_ATTRNAME = "type";

	private readonly NamedObjectWithDescription m_nameAndDescription;

	public override Guid UniqueId { get; }

	public override IIdentifiable? IdContext { get; }

	public string Name
	{
		get => m_nameAndDescription.Name;
		set
		{
			// Name also feeds TraceInfo, so both change notifications are raised.
			if (!string.Equals(Name, value, StringComparison.Ordinal))
			{
				m_nameAndDescription.Name = value;
				OnPropertyChanged("Name");
				OnPropertyChanged("TraceInfo");
			}
		}
	}

	public string Description
	{
		get => m_nameAndDescription.Description;
		set
		{
			if (!string.Equals(Description, value, StringComparison.Ordinal))
			{
				m_nameAndDescription.Description = value;
				OnPropertyChanged("Description");
			}
		}
	}

	internal static SharedAttributeDatatype LoadFrom(XElement sourceXElement, IIdentifiable owner)
	{
		EAttributeDataType type = sourceXElement.MandatoryAttributeEnum<EAttributeDataType>(TYPE_ATTRNAME);
		return new SharedAttributeDatatype(sourceXElement, type, owner);
	}

	/// <summary>
	/// Writes the id, the name and description, the type and then the config's own attributes onto
	/// one element. This is the layout that LoadFrom reads back.
	/// </summary>
	internal override void SaveTo(XElement targetXElement)
	{
		targetXElement.SetAttributeValue(ID_ATTRNAME, UniqueId.ToString());
		m_nameAndDescription.SaveTo(targetXElement);
		targetXElement.SetAttributeValue(TYPE_ATTRNAME, Config.Type);
		base.SaveTo(targetXElement);
	}

	protected override string TraceInfo => "Name: " + Name + ", " + base.TraceInfo;

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			m_nameAndDescription.Dispose();
		}
		base.Dispose(disposing);
	}

	private SharedAttributeDatatype(XElement sourceXElement, EAttributeDataType type, IIdentifiable owner)
		: base(sourceXElement, type)
	{
		// Without a stored id, a new Guid is generated on each load. It stays stable only once
		// SaveTo has written it.
		Guid? id = sourceXElement.OptionalAttributeGuid(ID_ATTRNAME, (Guid?)null);
		if (id.HasValue)
		{
			UniqueId = id.Value;
		}
		else
		{
			UniqueId = Guid.NewGuid();
		}
		IdContext = owner;
		m_nameAndDescription = new NamedObjectWithDescription(sourceXElement, false);
	}
}
