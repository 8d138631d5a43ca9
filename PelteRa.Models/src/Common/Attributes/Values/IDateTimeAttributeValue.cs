using PelteRa.Models.Common.Attributes.Definitions;
using System;

namespace PelteRa.Models.Common.Attributes.Values {
	/// <summary>
	/// A <see cref="Datatypes.EAttributeDataType.DateTime"/> value.
	/// </summary>
	public interface IDateTimeAttributeValue : IAttributeValue<DateTime> {
		/// <summary>
		/// Gets the underlying <see cref="Definitions.IDateTimeAttributeDefinition"/>.
		/// </summary>
		new IDateTimeAttributeDefinition Definition {
			// Narrows Definition to the date/time definition type.
			get;
		}
	}
}
