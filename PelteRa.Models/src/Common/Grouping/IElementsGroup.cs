/*
 * An element whose type must be a group type, exposing its TMembers as an observable read-only
 * collection.
 */
using PelteRa.Models.Common.Elements;
using Utilities.DotNet.Collections.Observables;

namespace PelteRa.Models.Common.Grouping
{
    public interface IElementsGroup<TType, TMembers> : IElement<TType> where TType : IElementsGroupType where TMembers : IElement
    {
        IObservableReadOnlyCollection<TMembers> Members { get; }
    }
}
