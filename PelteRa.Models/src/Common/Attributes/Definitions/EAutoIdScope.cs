#pragma warning disable CA1720 // Identifier contains type name
namespace PelteRa.Models.Common.Attributes.Definitions {
	/// <summary>
	/// The scope to which an auto id counter belongs.
	/// </summary>
	public enum EAutoIdScope {
		/// <summary>
		/// The counter is shared across all item types within a document.
		/// </summary>
		Document,
		/// <summary>
		/// The counter is independent per item type within a document.
		/// </summary>
		ItemType
	}
}
