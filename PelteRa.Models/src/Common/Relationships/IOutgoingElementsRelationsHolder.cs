/*
 * An element that exposes its outgoing element relations as an observable read-only collection,
 * with no mutation methods declared here.
 */
using PelteRa.Models.Common.Elements;
using Utilities.DotNet.Collections.Observables;

namespace PelteRa.Models.Common.Relationships
{
    public interface IOutgoingElementsRelationsHolder : IElement
    {
        IObservableReadOnlyCollection<IElementsRelation> OutgoingRelations { get; }
    }
}
