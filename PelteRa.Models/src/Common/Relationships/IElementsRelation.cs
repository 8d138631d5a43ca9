/*
 * Declares a link from a source element to a target element, with the target also held as a
 * LocalId. It exposes the IDocumentsRelation it is tied to, an observable issue list and an IsNew
 * flag.
 */
using PelteRa.Models.Common.Documents;
using PelteRa.Models.Common.Elements;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Issues;
using Utilities.DotNet.Collections.Observables;

namespace PelteRa.Models.Common.Relationships
{
    public interface IElementsRelation : IElement
    {
        IElement Source { get; }

        IElement Target { get; }

        LocalId TargetId { get; }


        IDocumentsRelation DocumentsRelation { get; }


        IObservableReadOnlyCollection<IIssueInfo> Issues { get; }


        bool IsNew { get; }
    }
}
