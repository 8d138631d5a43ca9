using PelteRa.Models.Common.Documents;
using PelteRa.Models.Common.Relationships;

namespace PelteRa.Models.Components.StructuredDocuments.Items
{
    /// <summary>
    /// Outgoing link from a structured document item to an element, typed by a document elements
    /// relation type.
    /// </summary>
    public interface IStructuredDocumentItemRelation : IElementsRelation<IDocumentElementsRelationType>, IDocumentElementsRelation
    {
    }
}
