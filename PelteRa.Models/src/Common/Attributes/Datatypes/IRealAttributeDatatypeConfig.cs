using PelteRa.Models.Issues;

namespace PelteRa.Models.Common.Attributes.Datatypes {
	/// <summary>
	/// The configuration of <see cref="EAttributeDataType.Real"/>.
	/// </summary>
	public interface IRealAttributeDatatypeConfig : IAttributeDatatypeConfig<double> {
		/// <summary>
		/// Default minimum value.
		/// </summary>
		public const double DEFAULT_MINVALUE = double.MinValue;
		/// <summary>
		/// Gets or sets the minimum value.
		/// </summary>
		double MinValue { get; set; }

		/// <summary>
		/// Default maximum value.
		/// </summary>
		public const double DEFAULT_MAXVALUE = double.MaxValue;
		/// <summary>
		/// Gets or sets the maximum value.
		/// </summary>
		double MaxValue { get; set; }

		/// <summary>
		/// Gets the validation status of <see cref="MaxValue"/>.
		/// </summary>
		IIssueInfo MaxValueValidationStatus { get; }
		/// <summary>
		/// Gets the validation status of <see cref="MinValue"/>.
		/// </summary>
		IIssueInfo MinValueValidationStatus { get; }
	}
}
