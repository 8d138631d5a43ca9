using System;
using System.Collections.Generic;
using System.Linq;

namespace PelteRa.Assessment.Core.StructuredDocuments;

/// <summary>
/// Aligns two snapshots' items for a side-by-side view, preserving document order
/// and marking each pairing Added / Removed / Modified / Unchanged.
/// </summary>
public static class StrDocAlignment
{
    /// <summary>Align the items of <paramref name="leftXml"/> and <paramref name="rightXml"/>.</summary>
    public static IReadOnlyList<AlignedRow> Align(string leftXml, string rightXml)
        => Align(StrDocModel.Parse(leftXml), StrDocModel.Parse(rightXml));

    /// <summary>
    /// Sequence merge keyed on item id. An item shared by both sides pairs up even if it moved; an item
    /// only on one side is Added / Removed at its position (never "swap the whole document").
    /// </summary>
    public static IReadOnlyList<AlignedRow> Align(StrDocSnapshot left, StrDocSnapshot right)
    {
        // Ids in document order; the loop walks both lists with one cursor each and never revisits
        // a position.
        var L = left.Items.Select(i => i.Id).ToList();
        var R = right.Items.Select(i => i.Id).ToList();
        var lSet = new HashSet<string>(L, StringComparer.Ordinal);
        var rSet = new HashSet<string>(R, StringComparer.Ordinal);
        // ToDictionary throws on a repeated id, so each snapshot must hold every item id at most
        // once.
        var lItem = left.Items.ToDictionary(i => i.Id);
        var rItem = right.Items.ToDictionary(i => i.Id);

        var rows = new List<AlignedRow>();
        // Ids already paired out of order; when a cursor reaches one later it is skipped so no
        // item gets two rows.
        var emitted = new HashSet<string>(StringComparer.Ordinal);
        int li = 0, ri = 0;
        while (li < L.Count || ri < R.Count)
        {
            if (li < L.Count && emitted.Contains(L[li])) { li++; continue; }
            if (ri < R.Count && emitted.Contains(R[ri])) { ri++; continue; }

            var l = li < L.Count ? L[li] : null;
            var r = ri < R.Count ? R[ri] : null;

            // Same id at both cursors: the common case for untouched runs, paired and both cursors
            // advance.
            if (l != null && l == r)
            {
                rows.Add(Matched(lItem[l], rItem[l]));
                emitted.Add(l);
                li++;
                ri++;
            }
            else if (l != null && !rSet.Contains(l))
            {
                // Left-only id emits Removed at the left cursor's position before any right-side
                // item is considered.
                rows.Add(OneSided(lItem[l], removed: true));
                li++;
            }
            else if (r != null && !lSet.Contains(r))
            {
                // Right-only id emits Added; checked after the removal branch, so removals come
                // first when both cursors sit on one-sided items.
                rows.Add(OneSided(rItem[r], removed: false));
                ri++;
            }
            else if (l != null)
            {
                // present in both but diverged on this pass: pair at this position and move on
                rows.Add(Matched(lItem[l], rItem[l]));
                // Both ids exist on both sides but differ here (a move). The left id is paired now
                // and the right copy is skipped later via emitted. Example: left A,B and right B,A
                // give rows A then B, both Matched.
                emitted.Add(l);
                li++;
            }
            else if (r != null)
            {
                // Reached only once the left list is exhausted; any such right id should already
                // be in emitted, so this is a fallback.
                rows.Add(Matched(lItem[r], rItem[r]));
                emitted.Add(r);
                ri++;
            }
            else break;
        }
        return rows;
    }

    private static AlignedRow Matched(StrDocItem left, StrDocItem right)
    {
        var changes = AttributeChanges(left, right);
        // Unchanged only when every attribute compares ordinally equal on both sides.
        return new AlignedRow(left, right, changes.Count > 0 ? RowKind.Changed : RowKind.Unchanged, changes);
    }

    private static AlignedRow OneSided(StrDocItem item, bool removed)
    {
        var changes = item.Attributes.Select(a =>
            removed ? new StrDocAttributeChange(a.Name, a.Value, null)
                    : new StrDocAttributeChange(a.Name, null, a.Value)).ToList();
        return removed
            ? new AlignedRow(item, null, RowKind.Removed, changes)
            : new AlignedRow(null, item, RowKind.Added, changes);
    }

    private static List<StrDocAttributeChange> AttributeChanges(StrDocItem left, StrDocItem right)
    {
        var list = new List<StrDocAttributeChange>();
        // Union of both sides' names, so an attribute present on one side only still shows up with
        // a null on the other.
        foreach (var name in left.AttributeNames.Concat(right.AttributeNames).Distinct(StringComparer.Ordinal))
        {
            var a = left.Value(name);
            var b = right.Value(name);
            if (!string.Equals(a, b, StringComparison.Ordinal))
                list.Add(new StrDocAttributeChange(name, a, b));
        }
        return list;
    }
}
