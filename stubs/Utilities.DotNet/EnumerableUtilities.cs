// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

namespace Utilities.DotNet;

/// <summary>
/// Helpers for sequences.
/// </summary>
public static class EnumerableUtilities
{
    /// <summary>
    /// Runs <paramref name="action"/> on each item of <paramref name="items"/>.
    /// </summary>
    public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
    {
        foreach (T item in items)
        {
            action(item);
        }
    }

    /// <summary>
    /// Disposes every item of <paramref name="items"/>. The items are taken first, so an item may
    /// remove itself from the collection while it is disposed.
    /// </summary>
    public static void DisposeAll<T>(this IEnumerable<T> items) where T : IDisposable?
    {
        foreach (T item in items.ToList())
        {
            item?.Dispose();
        }
    }

    /// <summary>
    /// Whether no two items of <paramref name="items"/> are equal according to <paramref name="comparer"/>.
    /// </summary>
    public static bool AllDistinct<T>(this IEnumerable<T> items, IEqualityComparer<T>? comparer = null)
    {
        HashSet<T> seen = new(comparer);
        return items.All(seen.Add);
    }
}
