namespace PelteRa.Models.Common.Attributes.Datatypes {
	/// <summary>
	/// Provides shared attribute datatypes.
	/// </summary>
	public interface ISharedAttributeDatatypeProvider {
		/// <summary>
		/// Gets the shared attribute datatype with the given name.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <returns>The <see cref="ISharedAttributeDatatype"/> or <c>null</c>.</returns>
		ISharedAttributeDatatype GetAttributeDatatype(string name);
	}
}
