// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

namespace Utilities.DotNet.Collections;

/// <summary>
/// Helpers for collections.
/// </summary>
public static class CollectionUtilities
{
    /// <summary>
    /// Creates a <see cref="ListEx{T}"/> with the items of <paramref name="items"/>.
    /// </summary>
    public static ListEx<T> ToListEx<T>(this IEnumerable<T> items)
    {
        return new ListEx<T>(items);
    }

    /// <summary>
    /// Creates a <see cref="HashSetEx{T}"/> with the distinct items of <paramref name="items"/>.
    /// </summary>
    public static HashSetEx<T> ToHashSetEx<T>(this IEnumerable<T> items)
    {
        return new HashSetEx<T>(items);
    }
}
