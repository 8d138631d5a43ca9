using PelteRa.Models.Common.RichText;

namespace PelteRa.Models.Common.Attributes.Definitions {
	/// <summary>
	/// Definition of an <see cref="Datatypes.EAttributeDataType.RichText"/>.
	/// </summary>
	public interface IRichTextAttributeDefinition : IAttributeDefinition<RichTextSection> {
	}
}
