using Utilities.DotNet.Observables;

namespace PelteRa.Models.Common.Attributes.Datatypes {
	/// <summary>
	/// The configuration of an attribute datatype.
	/// </summary>
	public interface IAttributeDatatypeConfig : INotifyPropertyChangedEx {
		/// <summary>
		/// The underlying <see cref="EAttributeDataType"/>.
		/// </summary>
		EAttributeDataType Type {
			// Determines which typed config interface (integer, real, selection, ...) this config
			// can be cast to.
			get;
		}
		/// <summary>
		/// Gets whether the datatype supports default values.
		/// </summary>
		bool HasDefaultValues {
			get;
		}
	}
}
