using PelteRa.Models.Common.Attributes.Datatypes;

namespace PelteRa.Models.Common.Attributes.Definitions {
	/// <summary>
	/// Definition of an <see cref="EAttributeDataType.Integer"/>.
	/// </summary>
	public interface IIntegerAttributeDefinition : IAttributeDefinition<int> {
		/// <summary>
		/// Gets the minimum value.
		/// </summary>
		int MinValue {
			// Bounds are inclusive limits for ValidateValue, from the integer datatype config.
			get;
		}
		/// <summary>
		/// Gets the maximum value.
		/// </summary>
		int MaxValue {
			get;
		}
		/// <summary>
		/// Gets the underlying datatype configuration.
		/// </summary>
		new IIntegerAttributeDatatypeConfig DatatypeConfig {
			get;
		}
	}
}
