/*
 * Keeps one merged record per set of candidates that share any identifier. Ingest gathers a
 * candidate's identifiers, links them in the alias graph and looks each key up in the
 * key-to-record map. It then either creates a record or collapses every record it reaches into the
 * first one. Finally it merges the candidate in and points all its keys at the surviving record.
 * The two dictionaries stay in step: every key maps to an id still present in the record map.
 */
using PelteRa.Intelligence.Core.Aliasing;
using PelteRa.Intelligence.Core.Model;

namespace PelteRa.Intelligence.Core.Canonicalisation;

/// <summary>
/// Ingests candidate findings and joins any that share an identifier through the alias graph.
/// One canonical record per connected group; further candidates merge into that record rather than duplicating.
/// </summary>
public sealed class Canonicaliser
{
    private readonly Func<string> m_newId;
    private readonly AliasGraph m_graph = new();
    private readonly Dictionary<string, CanonicalFinding> m_byId = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> m_keyToId = new(StringComparer.Ordinal); // identifier key -> canonical id

    public Canonicaliser(Func<string> newIdFactory)
    {
        m_newId = newIdFactory;
    }

    /// <summary>
    /// This is a live view over the dictionary, so records absorbed by a later ingest drop out of
    /// it.
    /// </summary>
    public IReadOnlyCollection<CanonicalFinding> Findings => m_byId.Values;

    /// <summary>Ingests one candidate and returns the canonical record it is now part of.</summary>
    public CanonicalFinding Ingest(CanonicalFinding candidate)
    {
        var ids = CollectIdentifiers(candidate);
        if (ids.Count == 0)
        {
            // Unidentified: keeps its own internal handle.
            ids.Add(new Identifier(AliasType.Internal, candidate.FindingId is { Length: > 0 } handle ? handle : m_newId()));
            // Added to the candidate so that the merge below copies this internal handle into the
            // canonical record's aliases.
            candidate.Aliases.Add(new Alias(ids[0].Value, AliasType.Internal, null, 1.0, null));
        }

        for (int i = 1; i < ids.Count; i++)
        {
            m_graph.Union(ids[0], ids[i]);
        }

        // Resolve existing canonical findings reachable through any of the candidate's identifiers, or create one.
        var touched = new List<string>();
        // touched keeps first-seen order, so the record reached by the earliest identifier
        // survives a collapse; aliases come before the primary.
        foreach (var id in ids)
        {
            if (m_keyToId.TryGetValue(id.Key, out var existing) && !touched.Contains(existing))
            {
                touched.Add(existing);
            }
        }

        CanonicalFinding target;
        if (touched.Count == 0)
        {
            // Reuses the candidate's own id unless another record already holds it, since reusing
            // it then would overwrite that entry. The new record starts empty and gets all its
            // data from the merge below.
            target = new CanonicalFinding { FindingId = candidate.FindingId is { Length: > 0 } findingId && !m_byId.ContainsKey(findingId) ? findingId : m_newId() };
            m_byId[target.FindingId] = target;
        }
        else
        {
            target = m_byId[touched[0]];
            for (int i = 1; i < touched.Count; i++)
            {
                var other = m_byId[touched[i]];
                // The other record is absorbed before it is dropped, then its keys are moved so
                // none points at a removed id. For example, if records A and B are both reached by
                // one candidate, only A remains and B's keys now map to A.
                CanonicalMerge.Merge(target, other);
                Repoint(other.FindingId, target.FindingId);
                m_byId.Remove(other.FindingId);
            }
        }

        CanonicalMerge.Merge(target, candidate);
        foreach (var id in ids)
        {
            // Every identifier now resolves to this record, so any later candidate sharing even
            // one of them lands here.
            m_keyToId[id.Key] = target.FindingId;
        }

        return target;
    }

    private void Repoint(string fromId, string toId)
    {
        foreach (var key in m_keyToId.Where(kv => kv.Value == fromId).Select(kv => kv.Key).ToList())
        {
            m_keyToId[key] = toId;
        }
    }

    private static List<Identifier> CollectIdentifiers(CanonicalFinding c)
    {
        var ids = new List<Identifier>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        void Add(Identifier id)
        {
            // Blank values are skipped, and duplicates are dropped by key, keeping the first
            // occurrence.
            if (string.IsNullOrWhiteSpace(id.Value))
            {
                return;
            }

            if (seen.Add(id.Key))
            {
                ids.Add(id);
            }
        }

        foreach (var a in c.Aliases)
        {
            Add(Identifier.From(a));
        }

        var primary = c.PrimaryIdentifier;
        if (primary is { Length: > 0 })
        {
            Add(new Identifier(InferType(primary), primary));
        }

        return ids;
    }

    /// <summary>
    /// Matches prefixes case-insensitively. For example, "ghsa-…" gives Ghsa, and anything without
    /// a listed prefix is Vendor.
    /// </summary>
    private static AliasType InferType(string id)
    {
        if (id.StartsWith("CVE-", StringComparison.OrdinalIgnoreCase))
        {
            return AliasType.Cve;
        }

        if (id.StartsWith("GHSA-", StringComparison.OrdinalIgnoreCase))
        {
            return AliasType.Ghsa;
        }

        if (id.StartsWith("SSV-", StringComparison.OrdinalIgnoreCase))
        {
            return AliasType.Ssv;
        }

        return AliasType.Vendor;
    }
}
