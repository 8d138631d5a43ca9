using PelteRa.Models.Components.StructuredDocuments.Items;

namespace PelteRa.Models.Common.Attributes.Definitions {
	/// <summary>
	/// Provides a structured document item type.
	/// </summary>
	public interface IStructuredDocumentItemTypeProvider {
		/// <summary>
		/// Gets the item type with the given name.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <returns>The <see cref="IStructuredDocumentItemType"/> or <c>null</c>.</returns>
		IStructuredDocumentItemType GetItemType(string name);
	}
}
