using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.Models.Common.RichText;

namespace PelteRa.Models.Common.Attributes.Values {
	/// <summary>
	/// A rich text attribute value.
	/// </summary>
	public interface IRichTextAttributeValue : IAttributeValue<RichTextSection> {
		/// <summary>
		/// Gets the underlying <see cref="Definitions.IRichTextAttributeDefinition"/>.
		/// </summary>
		new IRichTextAttributeDefinition Definition {
			// Narrows Definition to the rich text definition type.
			get;
		}
	}
}
