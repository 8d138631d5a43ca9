using PelteRa.Models.Common.Attributes.Computed;
using PelteRa.Models.Common.Attributes.Definitions;

namespace PelteRa.Models.Common.Attributes.Values {
	/// <summary>
	/// A <see cref="Datatypes.EAttributeDataType.Computed"/> value.
	/// </summary>
	public interface IComputedAttributeValue : IAttributeValue<double> {
		/// <summary>
		/// Gets the expression text.
		/// </summary>
		string Expression {
			// Same text as the definition's expression; the value does not hold its own formula.
			get;
		}
		/// <summary>
		/// Gets the underlying <see cref="Definitions.IComputedAttributeDefinition"/>.
		/// </summary>
		new IComputedAttributeDefinition Definition {
			get;
		}

		/// <summary>
		/// Updates the evaluated result of the expression. Since computed
		/// values depend on other attribute values, this is updated by
		/// whoever owns the referenced values (e.g. the containing item)
		/// instead of re-evaluating within the value itself.
		/// </summary>
		/// <param name="result">The evaluated result.</param>
		void UpdateComputedResult(ComputedExpressionResult result);
		/// <summary>
		/// Clears the evaluated result (e.g. when a referenced value
		/// becomes invalid).
		/// </summary>
		void ClearComputedResult();
	}
}
