// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

namespace Utilities.DotNet.Collections;

/// <summary>
/// <see cref="HashSet{T}"/> that implements <see cref="ISetEx{T}"/>.
/// </summary>
public class HashSetEx<T> : HashSet<T>, ISetEx<T>
{
    public HashSetEx()
    {
    }

    public HashSetEx(IEnumerable<T> collection) : base(collection)
    {
    }

    bool IReadOnlyCollectionEx<T>.Contains(object? item) => ItemMatching.TryGetItem(item, out T value) && Contains(value);
}
