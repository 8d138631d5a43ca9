using Utilities.DotNet.Collections.Observables;

namespace PelteRa.Models.Common.Relationships
{
    /// <summary>
    /// Interface of actual elements that involves outgoing relations in a PelteRa project.
    /// </summary>
    /// <typeparam name="TRelation">
    /// Type of outgoing <see cref="IElementsRelation"/> of this container.
    /// </typeparam>
    public interface IOutgoingElementsRelationsHolder<out TRelation> :
        IOutgoingElementsRelationsHolder
        where TRelation : IElementsRelation
    {
        /// <summary>
        /// Outgoing elements relations of this container
        /// </summary>
        IObservableReadOnlyCollection<TRelation> OutgoingRelations { get; }
        /// <summary>
        /// This cast depends on the collection being covariant; it holds when the concrete
        /// collection also implements the non-generic view.
        /// </summary>
        IObservableReadOnlyCollection<IElementsRelation> IOutgoingElementsRelationsHolder.OutgoingRelations =>
            (IObservableReadOnlyCollection<IElementsRelation>)(object)OutgoingRelations;
    }
}
