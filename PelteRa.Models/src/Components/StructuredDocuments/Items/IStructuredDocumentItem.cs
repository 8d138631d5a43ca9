using PelteRa.Models.Common.Documents;
using PelteRa.Models.Common.Elements;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Common.Relationships;

namespace PelteRa.Models.Components.StructuredDocuments.Items
{
    /// <summary>
    /// Item in a structured document that can hold outgoing and incoming element relations.
    /// </summary>
    public interface IStructuredDocumentItem : IElement<IStructuredDocumentItemType>, INestedIdentifiable, IOutgoingElementsRelationsHolder<IStructuredDocumentItemRelation>, IIncomingElementsRelationsHolder
    {
        IStructuredDocumentItemRelation CreateOutgoingRelation(IDocumentElementsRelationType type, IDocumentsRelation documentsRelation, LocalId targetId);

        // NOTE: This method should only be used by the InternalAttributeService
        void AddOutgoingRelation(IStructuredDocumentItemRelation relation);

        // NOTE: This method should only be used by the InternalAttributeService
        void RemoveOutgoingRelation(IStructuredDocumentItemRelation relation);
        /// <summary>
        /// Registers this item's relations with their targets again, for example after it is
        /// re-added.
        /// </summary>
        void AttachRelations();

        void DetachRelations();


        /// <summary>
        /// Copy of this item, not attached to any container.
        /// </summary>
        IStructuredDocumentItem Duplicate();


        /// <summary>
        /// Heading depth used to pick the level style.
        /// </summary>
        int Level { get; set; }
    }
}
