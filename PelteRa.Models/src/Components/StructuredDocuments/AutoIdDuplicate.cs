namespace PelteRa.Models.Components.StructuredDocuments
{
	/// <summary>A value of a plain or rich text attribute which is duplicated in its document.</summary>
	/// <param name="Definition">The attribute definition owning the duplicates</param>
	/// <param name="Identifier">The duplicated value</param>
	/// <param name="Count">How many times it occurs in the document</param>
	public sealed record AutoIdDuplicate(PelteRa.Models.Common.Attributes.Definitions.IAttributeDefinition Definition, string Identifier, int Count);
}
