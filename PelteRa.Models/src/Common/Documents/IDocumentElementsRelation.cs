using PelteRa.Models.Common.Relationships;

namespace PelteRa.Models.Common.Documents
{
    /// <summary>
    /// Element relation that is a member of a documents relation.
    /// </summary>
    public interface IDocumentElementsRelation : IElementsRelation
    {
    }
}
