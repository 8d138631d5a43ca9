using PelteRa.Models.Common.Attributes.Definitions;

namespace PelteRa.Models.Common.Attributes.Values {
	/// <summary>
	/// A <see cref="Datatypes.EAttributeDataType.Boolean"/> value.
	/// </summary>
	public interface IBooleanAttributeValue : IAttributeValue<bool> {
		/// <summary>
		/// Gets the underlying <see cref="Definitions.IBooleanAttributeDefinition"/>.
		/// </summary>
		new IBooleanAttributeDefinition Definition {
			// Narrows Definition to the boolean definition type.
			get;
		}
	}
}
