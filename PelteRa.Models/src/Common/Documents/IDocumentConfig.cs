/*
 * Declares a document's configuration, which is itself an element type, an attribute definition
 * provider and a nested identifiable. It holds an observable collection of document relation
 * types. Document and element relation types can be looked up by name, fetched as defaults, or
 * fetched through get-or-create calls whose return types are non-nullable.
 */
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.Models.Common.Elements;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Common.Relationships;
using Utilities.DotNet.Collections.Observables;

namespace PelteRa.Models.Common.Documents
{
    public interface IDocumentConfig : IElementType, IAttributeDefinitionProvider, INestedIdentifiable
    {
        IObservableReadOnlyCollection<IDocumentsRelationType> DocumentsRelationTypes { get; }


        void AddDocumentsRelationType(IDocumentsRelationType docsRelationType);

        IDocumentsRelationType GetDocumentsRelationType(string name);

        IDocumentsRelationType GetDefaultDocumentsRelationType();


        IDocumentElementsRelationType GetElementsRelationType(string name);

        IDocumentElementsRelationType GetDefaultElementsRelationType();

        IDocumentElementsRelationType GetOrCreateElementsRelationType(string name);


        IDocumentsRelationType GetOrCreateDocumentsRelationType(string name);
    }
}
