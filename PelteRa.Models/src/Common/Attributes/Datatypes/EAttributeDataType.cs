namespace PelteRa.Models.Common.Attributes.Datatypes {
	/// <summary>
	/// Datatypes of attributes.
	/// </summary>
	public enum EAttributeDataType {
		/// <summary>
		/// Integer number.
		/// </summary>
		Integer,
		/// <summary>
		/// Real number.
		/// </summary>
		Real,
		/// <summary>
		/// Plain text.
		/// </summary>
		PlainText,
		/// <summary>
		/// Rich formatted text.
		/// </summary>
		RichText,
		/// <summary>
		/// Selection of one or several values.
		/// </summary>
		Selection,
		/// <summary>
		/// Boolean true/false.
		/// </summary>
		Boolean,
		/// <summary>
		/// Date and time.
		/// </summary>
		DateTime,
		/// <summary>
		/// Computed value, derived from an expression.
		/// </summary>
		Computed,
		/// <summary>
		/// Identifier column of an export; no attribute definition has this type.
		/// </summary>
		ID
	}
}
