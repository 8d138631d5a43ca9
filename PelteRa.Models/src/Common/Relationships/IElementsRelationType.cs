/*
 * A relation type is an element type that lists, in observable collections, the element types
 * allowed on the source side and on the target side.
 */
using PelteRa.Models.Common.Elements;
using Utilities.DotNet.Collections.Observables;

namespace PelteRa.Models.Common.Relationships
{
    public interface IElementsRelationType : IElementType
    {
        IObservableReadOnlyCollection<IElementType> AllowedSourceTypes { get; }

        IObservableReadOnlyCollection<IElementType> AllowedTargetTypes { get; }
    }
}
