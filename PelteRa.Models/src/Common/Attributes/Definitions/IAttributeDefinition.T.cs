using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Issues;

namespace PelteRa.Models.Common.Attributes.Definitions {
	/// <summary>
	/// Definition of an attribute.
	/// </summary>
	/// <typeparam name="TValue">The type of a value.</typeparam>
	public interface IAttributeDefinition<TValue> : IAttributeDefinition {
		/// <summary>
		/// Gets or sets the initial value.
		/// </summary>
		TValue InitialValue {
			// New values start from this; its validity is reported via
			// InitialValueValidationStatus.
			get;
			set;
		}
		/// <summary>
		/// Gets the underlying datatype configuration.
		/// </summary>
		IAttributeDatatypeConfig<TValue> DatatypeConfig {
			get;
		}
		/// <summary>
		/// Validates the given value.
		/// </summary>
		/// <param name="value">The value to be validated.</param>
		/// <returns>The <see cref="IIssueInfo"/> or <c>null</c>, if the value is valid.</returns>
		IIssueInfo ValidateValue(TValue value);
	}
}
