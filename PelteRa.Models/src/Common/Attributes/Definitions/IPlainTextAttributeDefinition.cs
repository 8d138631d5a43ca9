using PelteRa.Models.Common.Attributes.Datatypes;

namespace PelteRa.Models.Common.Attributes.Definitions {
	/// <summary>
	/// Definition of an <see cref="EAttributeDataType.PlainText"/>.
	/// </summary>
	public interface IPlainTextAttributeDefinition : IAttributeDefinition<string> {
		/// <summary>
		/// Gets the maximum length.
		/// </summary>
		int MaxLength {
			// Values longer than this are reported by validation, not truncated.
			get;
		}
		/// <summary>
		/// Gets the underlying datatype configuration.
		/// </summary>
		new IPlainTextAttributeDatatypeConfig DatatypeConfig {
			get;
		}
	}
}
