/*
 * Declares what a document exposes: its IFile, its configuration, a Saved event, synchronous and
 * asynchronous save, discard, and two observable read-only collections of IDocumentsRelation. A
 * relation to another document is made from a relation type plus a target ReferenceId. The
 * global-relation methods take an IGlobalLocater, a target IDocument or a bare document Guid.
 */
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Projects;
using Utilities.DotNet.Collections.Observables;

namespace PelteRa.Models.Common.Documents
{
    public interface IDocument : IRootIdentifiable, ILocalLocater, IDisposable
    {
        event Action Saved;

        IFile File { get; }

        IDocumentConfig Configuration { get; }

        IObservableReadOnlyCollection<IDocumentsRelation> OutgoingDocumentsRelations { get; }

        IObservableReadOnlyCollection<IDocumentsRelation> IncomingDocumentsRelations { get; }

        void Save();

        Task SaveAsync();

        void Discard();


        void ResolveAllGlobalRelations(IGlobalLocater globalLocater);

        void ResolveGlobalRelationsTo(IDocument targetDocument);

        void DetachAllGlobalRelations();

        void DetachGlobalRelationsTo(Guid documentId);


        IDocumentsRelation CreateDocumentsRelation(IDocumentsRelationType type, ReferenceId targetDocumentId);

        void AddOutgoingDocumentsRelation(IDocumentsRelation documentsRelation);

        void RemoveOutgoingDocumentsRelation(IDocumentsRelation documentsRelation);

        void RegisterIncomingDocumentsRelation(IDocumentsRelation documentsRelation);

        void UnregisterIncomingDocumentsRelation(IDocumentsRelation documentsRelation);
    }

    /// <summary>
    /// Internal extension for a document relation: UnregisterElementsRelation reports its outcome
    /// as a bool, while the register call returns nothing.
    /// </summary>
    internal interface IDocumentsRelationInternal : IDocumentsRelation
    {
        void RegisterElementsRelation(IDocumentElementsRelation relation);

        bool UnregisterElementsRelation(IDocumentElementsRelation relation);

        void ResolveElementRelations();
    }
}
