namespace PelteRa.Models.Common.Attributes.Definitions {
	/// <summary>
	/// Definition of a <see cref="Datatypes.EAttributeDataType.Boolean"/>.
	/// </summary>
	public interface IBooleanAttributeDefinition : IAttributeDefinition<bool> {
	}
}
