// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

namespace Utilities.DotNet.Collections;

/// <summary>
/// <see cref="List{T}"/> that implements <see cref="IListEx{T}"/>.
/// </summary>
public class ListEx<T> : List<T>, IListEx<T>
{
    public ListEx()
    {
    }

    public ListEx(IEnumerable<T> collection) : base(collection)
    {
    }

    bool IReadOnlyCollectionEx<T>.Contains(object? item) => ItemMatching.TryGetItem(item, out T value) && Contains(value);

    int IReadOnlyListEx<T>.IndexOf(object? item) => ItemMatching.TryGetItem(item, out T value) ? IndexOf(value) : -1;
}
