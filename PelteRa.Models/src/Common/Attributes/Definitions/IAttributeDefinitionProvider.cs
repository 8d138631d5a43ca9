namespace PelteRa.Models.Common.Attributes.Definitions {
	/// <summary>
	/// Provides a <see cref="IAttributeDefinition"/>.
	/// </summary>
	public interface IAttributeDefinitionProvider {
		/// <summary>
		/// Gets the attribute definition with the given name.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <returns>The <see cref="IAttributeDefinition"/>.</returns>
		IAttributeDefinition GetAttributeDefinition(string name);
	}
}
