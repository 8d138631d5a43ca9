using PelteRa.Models.Issues;

namespace PelteRa.Models.Common.Attributes.Datatypes {
	/// <summary>
	/// The configuration of <see cref="EAttributeDataType.Integer"/>.
	/// </summary>
	public interface IIntegerAttributeDatatypeConfig : IAttributeDatatypeConfig<int> {
		/// <summary>
		/// Default minimum value.
		/// </summary>
		public const int DEFAULT_MINVALUE = int.MinValue;
		/// <summary>
		/// Gets or sets the minimum value.
		/// </summary>
		int MinValue { get; set; }

		/// <summary>
		/// Default maximum value.
		/// </summary>
		public const int DEFAULT_MAXVALUE = int.MaxValue;
		/// <summary>
		/// Gets or sets the maximum value.
		/// </summary>
		int MaxValue { get; set; }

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
