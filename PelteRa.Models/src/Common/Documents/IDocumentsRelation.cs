/*
 * Declares a relation between documents as an element group typed by a document relation type,
 * whose members are document element relations. It carries the target both as an IDocument and as
 * a ReferenceId, along with both file paths, a writable name and description, and an observable
 * issue list.
 */
using PelteRa.Models.Common.Elements;
using PelteRa.Models.Common.Grouping;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Common.Naming;
using PelteRa.Models.Common.Relationships;
using PelteRa.Models.Issues;
using Utilities.DotNet.Collections.Observables;

namespace PelteRa.Models.Common.Documents
{
    public interface IDocumentsRelation : IElementsGroup<IDocumentsRelationType, IDocumentElementsRelation>, INamedObjectWithDescriptionRW, INestedIdentifiable
    {
        IDocument Source { get; }


        IDocument Target { get; }

        ReferenceId TargetId { get; }


        IObservableReadOnlyCollection<IIssueInfo> Issues { get; }


        string SourceFilePath { get; }

        string TargetFilePath { get; }


        bool ContainsElementsRelation(IElement source, IElement target);
    }
}
