using PelteRa.Models.Issues;

namespace PelteRa.Models.Common.Attributes.Datatypes {
	/// <summary>
	/// An object which may yield a validation status.
	/// </summary>
	public interface IValidating {
		/// <summary>
		/// The validation status.
		/// </summary>
		IIssueInfo ValidationStatus {
			// Null means valid, matching the ValidateValue convention elsewhere.
			get;
		}
	}
}
