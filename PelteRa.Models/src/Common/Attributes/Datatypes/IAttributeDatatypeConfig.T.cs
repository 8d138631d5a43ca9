namespace PelteRa.Models.Common.Attributes.Datatypes {
	/// <summary>
	/// The configuration of an attribute datatype.
	/// </summary>
	/// <typeparam name="TValue">The type of the value.</typeparam>
	public interface IAttributeDatatypeConfig<in TValue> : IAttributeDatatypeConfig
	{
		/// <summary>
		/// Validtes the given value.
		/// </summary>
		/// <param name="value">The value to be validated.</param>
		/// <returns>The <see cref="IIssueInfo"/> or <c>null</c>, if the value is valid.</returns>
		Issues.IIssueInfo ValidateValue(TValue value);
	}
}
