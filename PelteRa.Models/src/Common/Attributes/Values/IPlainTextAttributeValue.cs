using PelteRa.Models.Common.Attributes.Definitions;

namespace PelteRa.Models.Common.Attributes.Values {
	/// <summary>
	/// A plain text attribute value.
	/// </summary>
	public interface IPlainTextAttributeValue : IAttributeValue<string> {
		/// <summary>
		/// Gets the maximum length.
		/// </summary>
		int MaxLength {
			// Taken from the definition; longer text is reported by validation.
			get;
		}
		/// <summary>
		/// Gets the underlying <see cref="Definitions.IPlainTextAttributeDefinition"/>.
		/// </summary>
		new IPlainTextAttributeDefinition Definition {
			get;
		}
	}
}
