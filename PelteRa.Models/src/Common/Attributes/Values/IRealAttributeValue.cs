using PelteRa.Models.Common.Attributes.Definitions;

namespace PelteRa.Models.Common.Attributes.Values {
	/// <summary>
	/// A real attribute value.
	/// </summary>
	public interface IRealAttributeValue : IAttributeValue<double> {
		/// <summary>
		/// Gets the maximum value.
		/// </summary>
		double MaxValue {
			// Taken from the definition, like MinValue.
			get;
		}
		/// <summary>
		/// Gets the minimum value.
		/// </summary>
		double MinValue {
			get;
		}
		/// <summary>
		/// Gets the underlying <see cref="Definitions.IRealAttributeDefinition"/>.
		/// </summary>
		new IRealAttributeDefinition Definition {
			get;
		}
	}
}
