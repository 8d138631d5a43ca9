using PelteRa.Models.Common.Attributes.Datatypes;

namespace PelteRa.Models.Common.Attributes.Definitions {
	/// <summary>
	/// Definition of an <see cref="EAttributeDataType.Real"/>.
	/// </summary>
	public interface IRealAttributeDefinition : IAttributeDefinition<double> {
		/// <summary>
		/// Gets the minimum value.
		/// </summary>
		double MinValue {
			// Limits come from the real datatype config; defaults span the whole double range.
			get;
		}
		/// <summary>
		/// Gets the maximum value.
		/// </summary>
		double MaxValue {
			get;
		}
		/// <summary>
		/// Gets the underlying datatype configuration.
		/// </summary>
		new IRealAttributeDatatypeConfig DatatypeConfig {
			get;
		}
	}
}
