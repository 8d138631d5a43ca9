using PelteRa.Models.Common.Attributes.Definitions;

namespace PelteRa.Models.Common.Attributes.Values {
	/// <summary>
	/// An integer attribute value.
	/// </summary>
	public interface IIntegerAttributeValue : IAttributeValue<int> {
		/// <summary>
		/// Gets the maximum value.
		/// </summary>
		int MaxValue {
			// Taken from the definition; values outside the range make validation fail.
			get;
		}
		/// <summary>
		/// Gets the minimum value.
		/// </summary>
		int MinValue {
			get;
		}
		/// <summary>
		/// Gets the underlying <see cref="Definitions.IIntegerAttributeDefinition"/>.
		/// </summary>
		new IIntegerAttributeDefinition Definition {
			get;
		}
	}
}
