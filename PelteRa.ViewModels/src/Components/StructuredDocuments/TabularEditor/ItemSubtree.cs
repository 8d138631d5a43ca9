using System.Collections.Generic;
using System.Linq;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor;

/// <summary>
/// Operations on a list of structured document item levels, viewed as a series of ordered subtrees.
/// <para>
/// An item subtree consists of an item together with the run of strictly deeper levels
/// that follows it.
/// </para>
/// </summary>
internal static class ItemSubtree
{
    /// <summary>The minimum allowed structured document item level.</summary>
    public const int MIN_LEVEL = 1;

    /// <summary>The maximum allowed structured document item level.</summary>
    public const int MAX_LEVEL = 9;

    /// <summary>
    /// Gets the size of the subtree rooted at the item located at the index given as the second parameter.
    /// <para>
    /// The result includes the root itself and all of its descendants.
    /// </para>
    /// </summary>
    /// <param name="levels">The structured document item levels.</param>
    /// <param name="index">The index of the subtree's root.</param>
    /// <returns>The number of items the subtree spans.</returns>
    public static int SpanLength(IReadOnlyList<int> levels, int index)
    {
        // Stops at the first item whose level is not deeper than the root. Levels [1,2,3,2,1] with
        // index 0 give 4.
        var level = levels[index];
        int end = index + 1;
        while (end < levels.Count && levels[end] > level)
            end++;

        return end - index;
    }

    /// <summary>
    /// Returns the index set spanned by the subtree roots located at the indices given as the second parameter,
    /// sorted in ascending order.
    /// </summary>
    /// <param name="levels">The structured document item levels.</param>
    /// <param name="rootIndices">The indices of the subtrees' roots.</param>
    public static IReadOnlyList<int> ExpandToSubtrees(IReadOnlyList<int> levels, IEnumerable<int> rootIndices)
    {
        // A sorted set removes duplicates when subtrees overlap, for example a root together with
        // one of its own descendants, and keeps the indices in ascending order.
        SortedSet<int> indices = [];
        foreach (var root in rootIndices)
        {
            int spanLength = SpanLength(levels, root);
            for (int i = root; i < root + spanLength; i++)
                indices.Add(i);
        }

        return indices.ToList();
    }

    /// <summary>
    /// Gets the given subtree's levels where the subtree's root has level <c>newRootLevel</c>
    /// and the shape and the relative ordering of the levels are preserved.
    /// <para>
    /// To preserve the shape, all levels are shifted by a common delta.
    /// If that shift isn't valid for the span as a whole, it is reduced so that every shifted level stays within
    /// <c>[<see cref="MIN_LEVEL"/>, <paramref name="maxLevel"/>]</c>.
    /// </para>
    /// </summary>
    /// <param name="spanLevels">The subtree's current levels. The first one is the root level.</param>
    /// <param name="newRootLevel">The root's new level.</param>
    /// <param name="maxLevel">The maximum allowed level.</param>
    public static IReadOnlyList<int> Relevel(IReadOnlyList<int> spanLevels, int newRootLevel, int maxLevel = MAX_LEVEL)
    {
        // An empty span is returned as it is, because there is no root level to shift from.
        if (spanLevels.Count == 0)
            return spanLevels;

        // The target is clamped first. For [2,3,4] with newRootLevel 8 and maxLevel 9, delta 6
        // becomes 5, giving [7,8,9].
        newRootLevel = int.Clamp(newRootLevel, MIN_LEVEL, maxLevel);
        var delta = newRootLevel - spanLevels[0];
        foreach (var level in spanLevels)
        {
            // Only ever lowers delta, so the deepest level ends up at maxLevel at most.
            if (level + delta > maxLevel)
                delta = int.Min(delta, maxLevel - level);

            // Only ever raises delta, so the shallowest level ends up at MIN_LEVEL at least. If
            // the span's depth exceeds the allowed range, this later raise wins.
            if (level + delta < MIN_LEVEL)
                delta = int.Max(delta, MIN_LEVEL - level);
        }

        return spanLevels.Select(level => level + delta).ToList();
    }

    /// <summary>
    /// Determines whether a collapsed ancestor exists for the item located at the index given as the second parameter.
    /// </summary>
    /// <param name="levels">The structured document item levels.</param>
    /// <param name="index">The item's index.</param>
    /// <param name="isCollapsed">Determines whether the item located at a given index is collapsed.</param>
    public static bool HasCollapsedAncestor(IReadOnlyList<int> levels, int index, System.Func<int, bool> isCollapsed)
    {
        // The first item, or a negative index, has no ancestors.
        if (index <= 0)
            return false;

        var level = levels[index];
        for (int i = index - 1; i >= 0; i--)
        {
            // Equal or deeper levels are siblings or their descendants, not ancestors, so they are
            // skipped.
            if (levels[i] >= level)
                continue;

            if (isCollapsed(i))
                return true;

            // After each ancestor, only strictly shallower items count, so the scan climbs one
            // ancestor at a time.
            level = levels[i];
            // Nothing can be shallower than MIN_LEVEL, so the scan stops at a top-level ancestor.
            if (level == MIN_LEVEL)
                break;
        }

        return false;
    }

    /// <summary>
    /// Gets the highest level the item located at the index given as the second parameter can take,
    /// given its predecessor's level and <see cref="MAX_LEVEL"/>.
    /// </summary>
    /// <param name="levels">The structured document item levels.</param>
    /// <param name="index">The item's index.</param>
    public static int MaxAllowedLevel(IReadOnlyList<int> levels, int index)
    {
        // An item can be at most one level deeper than the item before it. With a predecessor at 3
        // this gives 4, and the first item is always at MIN_LEVEL.
        return index == 0 ? MIN_LEVEL : int.Min(levels[index - 1] + 1, MAX_LEVEL);
    }
}
