// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

namespace Utilities.DotNet.Collections;

/// <summary>
/// Set that is also a read-only collection.
/// </summary>
public interface ISetEx<T> : ISet<T>, IReadOnlyCollectionEx<T>
{
    new int Count { get; }
}
