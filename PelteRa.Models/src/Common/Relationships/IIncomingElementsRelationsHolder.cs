/*
 * An element that keeps an observable collection of incoming element relations. Relations are
 * registered and unregistered one at a time, and both calls return void.
 */
using PelteRa.Models.Common.Elements;
using Utilities.DotNet.Collections.Observables;

namespace PelteRa.Models.Common.Relationships
{
    public interface IIncomingElementsRelationsHolder : IElement
    {
        IObservableReadOnlyCollection<IElementsRelation> IncomingRelations { get; }


        void RegisterIncomingRelation(IElementsRelation relation);

        void UnregisterIncomingRelation(IElementsRelation relation);
    }
}
