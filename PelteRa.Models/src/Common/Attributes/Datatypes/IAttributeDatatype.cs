using PelteRa.Models.Common.Identification;

namespace PelteRa.Models.Common.Attributes.Datatypes {
	/// <summary>
	/// Possible datatype of an attribute.
	/// </summary>
	public interface IAttributeDatatype : IIdentifiable, INestedIdentifiable {
		/// <summary>
		/// The configuration of the datatype.
		/// </summary>
		IAttributeDatatypeConfig Config {
			// Holds the datatype's settings; the Type of the config decides which typed config
			// interface applies.
			get;
		}
	}
}
