using PelteRa.Models.Common.Naming;

namespace PelteRa.Models.Common.Attributes.Datatypes {
	/// <summary>
	/// Named datatype defined once and referenced by several attribute definitions.
	/// </summary>
	public interface ISharedAttributeDatatype : IAttributeDatatype, INamedObjectWithDescriptionRW {
	}
}
