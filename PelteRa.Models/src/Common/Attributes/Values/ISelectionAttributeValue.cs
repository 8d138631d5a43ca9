using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Definitions;

namespace PelteRa.Models.Common.Attributes.Values {
	/// <summary>
	/// A selection attribute value.
	/// </summary>
	public interface ISelectionAttributeValue : IAttributeValue<ISelectionValue> {
		/// <summary>
		/// Gets the underlying <see cref="Definitions.ISelectionAttributeDefinition"/>.
		/// </summary>
		new ISelectionAttributeDefinition Definition {
			// Narrows Definition to the selection definition type.
			get;
		}
	}
}
