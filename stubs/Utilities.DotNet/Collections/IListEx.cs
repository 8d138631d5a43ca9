// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

namespace Utilities.DotNet.Collections;

/// <summary>
/// List that is also a read-only list, so it can be passed where either is expected. The members
/// present in both are declared again here so that calls through this interface are not ambiguous.
/// </summary>
public interface IListEx<T> : IList<T>, IReadOnlyListEx<T>
{
    new int Count { get; }

    new T this[int index] { get; set; }
}
