namespace PelteRa.Models.Common.Attributes.Datatypes {
	/// <summary>
	/// The configuration of <see cref="EAttributeDataType.PlainText"/>.
	/// </summary>
	public interface IPlainTextAttributeDatatypeConfig : IAttributeDatatypeConfig<string> {
		/// <summary>
		/// Default maximum length.
		/// </summary>
		public const int DEFAULT_MAXLENGTH = int.MaxValue;
		/// <summary>
		/// Gets or sets the maximum length.
		/// </summary>
		int MaxLength { get; set; }
	}
}
