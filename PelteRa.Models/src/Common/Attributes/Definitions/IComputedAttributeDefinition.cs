using PelteRa.Models.Common.Attributes.Datatypes;

namespace PelteRa.Models.Common.Attributes.Definitions {
	/// <summary>
	/// Definition of a computed attribute.
	/// </summary>
	public interface IComputedAttributeDefinition : IAttributeDefinition<double> {
		/// <summary>
		/// Gets the expression text.
		/// </summary>
		string Expression {
			// Corresponds to the Expression of the underlying computed datatype config.
			get;
		}
		/// <summary>
		/// Gets the underlying datatype configuration.
		/// </summary>
		new IComputedAttributeDatatypeConfig DatatypeConfig {
			get;
		}
	}
}
