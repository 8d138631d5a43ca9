using System;
using System.Collections.Generic;
using System.Linq;

namespace PelteRa.Assessment.Core.StructuredDocuments;

/// <summary>
/// One attribute that changed between two versions of an item. Either side is <c>null</c> when the
/// attribute was added or removed.
/// </summary>
/// <param name="Name">Attribute name.</param>
/// <param name="Before">Value in the earlier snapshot, or <c>null</c> if the attribute is new.</param>
/// <param name="After">Value in the later snapshot, or <c>null</c> if the attribute was removed.</param>
public sealed record StrDocAttributeChange(string Name, string? Before, string? After);

/// <summary>
/// One item that differs between two snapshots, and how.
/// </summary>
/// <param name="ItemId">Stable item identity (the UniqueId).</param>
/// <param name="ItemType">Item type name.</param>
/// <param name="Kind">Whether the item was added, removed, or changed.</param>
/// <param name="AttributeChanges">For a changed item, which attributes moved.</param>
public sealed record StrDocItemChange(
    string ItemId,
    string ItemType,
    StrDocChangeKind Kind,
    IReadOnlyList<StrDocAttributeChange> AttributeChanges);

/// <summary>
/// The list-level change between a base and a revised snapshot of one <c>.strdoc</c>.
/// </summary>
public sealed record StrDocDelta(IReadOnlyList<StrDocItemChange> Changes)
{
    /// <summary>True when the two versions differ.</summary>
    public bool HasChanges => Changes.Count > 0;

    /// <summary>How many items were added.</summary>
    public int Added => Changes.Count(c => c.Kind == StrDocChangeKind.Added);

    /// <summary>How many items were removed.</summary>
    public int Removed => Changes.Count(c => c.Kind == StrDocChangeKind.Removed);

    /// <summary>How many items changed.</summary>
    public int Modified => Changes.Count(c => c.Kind == StrDocChangeKind.Changed);

    /// <summary>Short human summary, e.g. "3 added, 1 changed". "No differences" when there is nothing.</summary>
    public string Summary()
    {
        // Nothing to report gives a fixed phrase rather than an empty string.
        if (!HasChanges) return "No differences";
        var parts = new List<string>();
        // Zero counts are omitted; 2 added and 1 changed gives "2 added, 1 changed".
        if (Added > 0) parts.Add($"{Added} added");
        if (Removed > 0) parts.Add($"{Removed} removed");
        if (Modified > 0) parts.Add($"{Modified} changed");
        return string.Join(", ", parts);
    }
}

/// <summary>
/// Item-level diff between two <c>.strdoc</c> snapshots.
/// </summary>
public static class StrDocDiff
{
    /// <summary>Compare two XML versions of a list.</summary>
    public static StrDocDelta Compare(string baseXml, string revisedXml)
        => Compare(StrDocModel.Parse(baseXml), StrDocModel.Parse(revisedXml));

    /// <summary>
    /// Compare two snapshots, joining items by identity. An item present in only one side is an add or a
    /// remove; one present in both is compared attribute by attribute in document order so the result is
    /// deterministic.
    /// </summary>
    public static StrDocDelta Compare(StrDocSnapshot baseline, StrDocSnapshot revised)
    {
        var changes = new List<StrDocItemChange>();
        // Both lookups throw on duplicate ids within one snapshot.
        var before = baseline.Items.ToDictionary(i => i.Id);
        var after = revised.Items.ToDictionary(i => i.Id);

        // Removals are listed first, in baseline order; additions and changes follow in revised
        // order, giving a stable output for the same inputs.
        foreach (var item in baseline.Items)
        {
            if (!after.ContainsKey(item.Id))
            {
                changes.Add(new StrDocItemChange(item.Id, item.Type, StrDocChangeKind.Removed,
                    item.Attributes.Select(a => new StrDocAttributeChange(a.Name, a.Value, null)).ToList()));
            }
        }

        // A moved item with identical attributes produces no change; position is not part of the
        // comparison.
        foreach (var item in revised.Items)
        {
            if (!before.TryGetValue(item.Id, out var old))
            {
                changes.Add(new StrDocItemChange(item.Id, item.Type, StrDocChangeKind.Added,
                    item.Attributes.Select(a => new StrDocAttributeChange(a.Name, null, a.Value)).ToList()));
                continue;
            }

            // Only items present on both sides reach here.
            var attrs = AttributeChanges(old, item);
            // A shared item with no differing attributes is left out, so HasChanges stays false
            // for pure reordering.
            if (attrs.Count > 0)
                changes.Add(new StrDocItemChange(item.Id, item.Type, StrDocChangeKind.Changed, attrs));
        }

        return new StrDocDelta(changes);
    }

    private static List<StrDocAttributeChange> AttributeChanges(StrDocItem before, StrDocItem after)
    {
        // Distinct on the concatenation keeps first-seen order: the baseline's names, then names
        // only in the revised item.
        var names = before.AttributeNames.Concat(after.AttributeNames).Distinct(StringComparer.Ordinal);
        var list = new List<StrDocAttributeChange>();
        foreach (var name in names)
        {
            var b = before.Value(name);
            var a = after.Value(name);
            // Ordinal comparison, so a case-only edit counts as a change; a null on one side means
            // the attribute is absent there.
            if (!string.Equals(b, a, StringComparison.Ordinal))
                list.Add(new StrDocAttributeChange(name, b, a));
        }
        return list;
    }
}
