using System;

namespace PelteRa.Models.Common.Attributes.Definitions {
	/// <summary>
	/// Definition of a <see cref="Datatypes.EAttributeDataType.DateTime"/>.
	/// </summary>
	public interface IDateTimeAttributeDefinition : IAttributeDefinition<DateTime> {
	}
}
