using PelteRa.Models.Issues;

namespace PelteRa.Models.Common.Attributes.Datatypes {
	/// <summary>
	/// The configuration of <see cref="EAttributeDataType.Computed"/>.
	/// </summary>
	public interface IComputedAttributeDatatypeConfig : IAttributeDatatypeConfig<double> {
		/// <summary>
		/// Default expression text.
		/// </summary>
		public const string DEFAULT_EXPRESSION = "";
		/// <summary>
		/// Gets or sets the expression, e.g. <c>([Length] + 7) / [Count]</c>.
		/// </summary>
		string Expression { get; set; }
		/// <summary>
		/// Gets the validation status of the expression (currently the
		/// parse/syntax check only; evaluation problems like unknown
		/// attribute references are reported per instance).
		/// </summary>
		IIssueInfo ExpressionValidationStatus { get; }
	}
}
