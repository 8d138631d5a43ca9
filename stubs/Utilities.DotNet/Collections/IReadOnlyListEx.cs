// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

namespace Utilities.DotNet.Collections;

/// <summary>
/// Read-only list that can tell where it holds an item. Covariant like
/// <see cref="IReadOnlyCollectionEx{T}"/>.
/// </summary>
public interface IReadOnlyListEx<out T> : IReadOnlyList<T>, IReadOnlyCollectionEx<T>
{
    /// <summary>
    /// Index of the first occurrence of <paramref name="item"/>, or -1.
    /// </summary>
    int IndexOf(object? item);
}
