using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.Models.Common.Naming;
using PelteRa.Models.Issues;
using System.ComponentModel;

namespace PelteRa.Models.Common.Attributes.Values {
	/// <summary>
	/// A value of any <see cref="EAttributeDataType"/>. For a certain datatype,
	/// use <see cref="IAttributeValue{TValue}"/>.
	/// </summary>
	public interface IAttributeValue : INamedObjectRO, INotifyPropertyChanged {
		/// <summary>
		/// Gets the underlying <see cref="IAttributeDefinition"/>.
		/// </summary>
		IAttributeDefinition Definition {
			// The definition defines datatype and validation rules for this value.
			get;
		}
		/// <summary>
		/// Gets the underlying datatype.
		/// </summary>
		EAttributeDataType Type {
			get;
		}
		/// <summary>
		/// Gets the validation status of the value, based on its definition.
		/// </summary>
		IIssueInfo ValueValidationStatus {
			// Null means the value satisfies its definition.
			get;
		}
	}
}
