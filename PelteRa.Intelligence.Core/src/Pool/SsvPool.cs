using PelteRa.Intelligence.Core.Canonicalisation;
using PelteRa.Intelligence.Core.Model;
using PelteRa.Intelligence.Core.Storage;

namespace PelteRa.Intelligence.Core.Pool;

/// <summary>
/// Vulnerability Pool identifiers (SSV-YYYY-#####).
///
/// The durability rules (docs/intelligence/15-vulnerability-pool.md) are enforced
/// here: an SSV identifier is never reused, renumbered or deleted. Retiring a
/// record supersedes it and keeps the original identifier resolvable.
/// </summary>
public sealed class SsvPool
{
    private readonly CanonicalStore m_store;
    private readonly Func<DateTimeOffset> m_now;

    public SsvPool(CanonicalStore store, Func<DateTimeOffset>? clock = null)
    {
        m_store = store;
        m_now = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Create a new potential finding (the A to B boundary in
    /// docs/engine/08-finding-lifecycle.md). The caller supplies the evidence and
    /// reasoning via <paramref name="configure"/>; this method assigns the identity.
    /// </summary>
    public CanonicalFinding CreatePotential(
        FindingType type,
        string title,
        string description,
        PotentialInfo info,
        Action<CanonicalFinding>? configure = null)
    {
        var now = m_now();
        // The year comes from the injected clock and the sequence from the store, e.g. sequence 42
        // in 2025 gives SSV-2025-00042; D5 pads but does not cap, so 123456 prints in full.
        var ssv = $"SSV-{now:yyyy}-{m_store.NextSsvSequence():D5}";

        var finding = new CanonicalFinding
        {
            FindingId = ssv,
            PrimaryIdentifier = ssv,
            Type = type,
            Title = title,
            CanonicalDescription = description,
            FirstRetrieved = now,
            LastRefreshed = now,
            Published = now,
            LastSourceModified = now,
            Confidence = SourceConfidence.Medium,
            Potential = info with { DiscoveredUtc = info.DiscoveredUtc ?? now },
        };
        finding.Aliases.Add(new Alias(ssv, AliasType.Ssv, "PelteRa", 1.0));

        // Runs before the cache version and upsert, so anything the callback changes is persisted,
        // including overrides of the defaults set above.
        configure?.Invoke(finding);

        // A fresh cache version on every write; it is also taken on the linking and superseding
        // writes below.
        finding.CacheVersion = m_store.NextCacheVersion();
        m_store.UpsertFinding(finding);
        return finding;
    }

    /// <summary>
    /// Attach a published CVE to a potential finding and mark it B to C
    /// (published). The SSV identifier stays stable and resolvable; the CVE
    /// becomes an additional alias and the published identifier.
    /// </summary>
    public CanonicalFinding LinkCve(string ssvFindingId, string cve)
    {
        var finding = m_store.GetFinding(ssvFindingId)
                      ?? throw new InvalidOperationException($"Unknown SSV finding {ssvFindingId}.");

        // If the CVE is already known as its own canonical finding, the two are
        // merged (A to D, consolidation).
        var existing = m_store.ResolveFindingId(cve, AliasType.Cve);
        // A CVE alias already resolving to this same finding is treated as not found, so relinking
        // does not merge a finding with itself.
        var other = existing != null && existing != ssvFindingId ? m_store.GetFinding(existing) : null;
        if (other != null)
        {
            CanonicalMerge.Merge(finding, other);
        }
        else
        {
            // Case-insensitive check keeps repeated calls from adding duplicate CVE aliases.
            if (!finding.Aliases.Any(a => a.Type == AliasType.Cve
                                          && string.Equals(a.Value, cve, StringComparison.OrdinalIgnoreCase)))
            {
                finding.Aliases.Add(new Alias(cve, AliasType.Cve, Confidence: 1.0));
            }

            // Only an unset or SSV primary identifier is replaced; an existing non-SSV primary
            // stays as it is.
            if (finding.PrimaryIdentifier == null || finding.PrimaryIdentifier.StartsWith("SSV-", StringComparison.OrdinalIgnoreCase))
            {
                finding.PrimaryIdentifier = cve;
                finding.Type = FindingType.Cve;
            }
        }

        // Non-pool findings carry no Potential, so their request status is left untouched.
        if (finding.Potential is { } potential)
        {
            finding.Potential = potential with { CveRequest = CveRequestStatus.Published };
        }

        finding.CacheVersion = m_store.NextCacheVersion();
        m_store.UpsertFinding(finding);

        // The surviving finding is written first, then the other record is superseded.
        if (other != null)
        {
            // The SSV record survives as the canonical one; the pre-existing CVE
            // record is superseded and its aliases dropped.
            other.State = FindingState.Superseded;
            // Clearing the aliases stops the CVE from resolving to the superseded record.
            other.Aliases.Clear();
            other.CacheVersion = m_store.NextCacheVersion();
            m_store.UpsertFinding(other);
        }

        return finding;
    }
}
