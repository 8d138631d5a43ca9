using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.Models.Common.Naming;
using System.ComponentModel;

namespace PelteRa.Models.Common.Attributes.Values {
	/// <summary>
	/// A typed value.
	/// </summary>
	/// <typeparam name="TValue">The type of the value.</typeparam>
	public interface IAttributeValue<TValue> : IAttributeValue, INamedObjectRO, INotifyPropertyChanged {
		/// <summary>
		/// The current value.
		/// </summary>
		TValue Value {
			get;
			// A new value is validated against the definition and reported through
			// ValueValidationStatus.
			set;
		}
		/// <summary>
		/// The value the <see cref="Definitions.IAttributeDefinition"/> has initially.
		/// </summary>
		TValue InitialValue {
			// Mirrors the definition's initial value.
			get;
		}
		/// <summary>
		/// Gets the underlying <see cref="Definitions.IAttributeDefinition"/>.
		/// </summary>
		new IAttributeDefinition<TValue> Definition {
			get;
		}
	}
}
