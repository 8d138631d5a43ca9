using System.Xml.Linq;
using PelteRa.Models.Common.Naming.Implementation;
using Utilities.DotNet.XML;
using static Utilities.DotNet.XML.XmlUtilities;

namespace PelteRa.Models.Common.Attributes.Datatypes.Implementation;

/// <summary>
/// One entry of a selection list; Id is what stored values reference, so it must stay stable.
/// </summary>
internal sealed class SelectionChoice : NamedObjectWithDescription, ISelectionChoice
{
	private const string ID_ATTRNAME = "id";

	public int Id { get; }

	/// <summary>
	/// Creates a new selection choice.
	/// </summary>
	internal SelectionChoice(int id, string name, string? description = null)
		: base(name, description, isNameOptional: false)
	{
		Id = id;
	}

	/// <summary>
	/// Loads a selection choice from an XML element.
	/// </summary>
	internal SelectionChoice(XElement sourceElement)
		: base(sourceElement, isNameOptional: false)
	{
		// A missing or non-integer id attribute makes loading fail.
		Id = sourceElement!.MandatoryAttributeInt(ID_ATTRNAME);
	}

	/// <summary>
	/// Stores an instance to an XML element.
	/// </summary>
	internal override void SaveTo(XElement targetElement)
	{
		targetElement.SetAttributeValue(ID_ATTRNAME, Id);
		base.SaveTo(targetElement);
	}

	protected override string TraceInfo => $"Id: {Id}, " + base.TraceInfo;
}
