/*
 * A group type is an element type that also exposes, observably, the element types listed for its
 * members.
 */
using PelteRa.Models.Common.Elements;
using Utilities.DotNet.Collections.Observables;

namespace PelteRa.Models.Common.Grouping
{
    public interface IElementsGroupType : IElementType
    {
        IObservableReadOnlyCollection<IElementType> AllowedMembersTypes { get; }
    }
}
