/*
 * Persists each synchronised item. The payload bytes go to the blob store under their hash. The
 * candidate finding is matched to a stored one through its aliases or primary identifier, or given
 * a new ID, then merged, timestamped and versioned. It is saved with a raw-object record that
 * links the source, the blob and the finding. Enrichment and EPSS calls update findings without
 * storing bytes, and document uploads store bytes without touching findings.
 */
using PelteRa.Intelligence.Core.Canonicalisation;
using PelteRa.Intelligence.Core.Model;
using PelteRa.Intelligence.Core.Storage;
using PelteRa.Intelligence.Sources.Adapters;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PelteRa.Intelligence.Sync;

/// <summary>
/// The write half of the Synchroniser (§1.1 steps 4-6): raw bytes stay on disk and are never
/// re-serialised; the entity is resolved through the alias index, merged under precedence, versioned,
/// and stored together with its raw object record.
/// </summary>
public sealed class StoreRawSink : IRawSink
{
    private readonly CanonicalStore m_store;
    private readonly RawBlobStore m_blobs;
    /// <summary>
    /// Supplies every timestamp and the year used in new finding IDs; when no clock is passed, it
    /// uses UTC now.
    /// </summary>
    private readonly Func<DateTimeOffset> m_now;

    public StoreRawSink(CanonicalStore store, RawBlobStore blobs, Func<DateTimeOffset>? clock = null)
    {
        m_store = store;
        m_blobs = blobs;
        m_now = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public Task<SinkWriteResult> WriteAsync(string sourceId, SyncItem item, CancellationToken ct)
    {
        DateTimeOffset now = m_now();
        // The blob is written before resolution, so the payload is already on disk if a later step
        // throws; the hash also names its relative path.
        string sha = m_blobs.Put(sourceId, item.Payload);

        string? existingId = ResolveExisting(item.Candidate);
        bool added = existingId is null;
        CanonicalFinding finding = (existingId is null ? null : m_store.GetFinding(existingId)) ?? NewFinding(item.Candidate);

        // The candidate's timestamps are set before the merge, so its merged fields carry this
        // retrieval time.
        item.Candidate.FirstRetrieved = now;
        item.Candidate.LastRefreshed = now;
        CanonicalMerge.Merge(finding, item.Candidate);
        // FirstRetrieved is set only when it is still empty, so re-syncs keep the original date
        // while LastRefreshed moves on each write.
        if (finding.FirstRetrieved is null) finding.FirstRetrieved = now;
        finding.LastRefreshed = now;
        // Each write takes a new cache version from the store, so every change to a finding gets a
        // version number of its own.
        finding.CacheVersion = m_store.NextCacheVersion();

        m_store.UpsertFinding(finding);
        // Links the source's external ID and blob hash to the finding ID that was just saved.
        m_store.UpsertRawObject(new RawObjectMeta(
            sourceId, item.ExternalId, sha, m_blobs.RelativePath(sourceId, sha),
            now, item.SourceModified, item.ContentType, null,
            SignatureStatus.NotApplicable, null, ParseStatus.Ok, null, finding.FindingId));

        return Task.FromResult(new SinkWriteResult(added, finding.FindingId));
    }

    public Task<string> PutDocumentAsync(string sourceId, string externalId, byte[] payload,
        string contentType, DateTimeOffset? sourceModified, CancellationToken ct)
    {
        DateTimeOffset now = m_now();
        string sha = m_blobs.Put(sourceId, payload);
        // This is the same raw record as in WriteAsync but with no finding ID, for documents kept
        // only as raw bytes.
        m_store.UpsertRawObject(new RawObjectMeta(
            sourceId, externalId, sha, m_blobs.RelativePath(sourceId, sha),
            now, sourceModified, contentType, null, SignatureStatus.NotApplicable, null,
            ParseStatus.Ok, null, null));
        return Task.FromResult(sha);
    }

    public Task<SinkWriteResult> EnrichAsync(string sourceId, CanonicalFinding candidate,
        bool createIfMissing, CancellationToken ct)
    {
        DateTimeOffset now = m_now();
        string? existingId = ResolveExisting(candidate);
        // With no match and createIfMissing false, nothing is written; an empty ID with added
        // false reports this.
        if (existingId is null && !createIfMissing)
            return Task.FromResult(new SinkWriteResult(false, string.Empty));

        bool created = existingId is null;
        CanonicalFinding finding = (existingId is null ? null : m_store.GetFinding(existingId)) ?? NewFinding(candidate);
        CanonicalMerge.Merge(finding, candidate);
        if (finding.FirstRetrieved is null) finding.FirstRetrieved = now;
        finding.LastRefreshed = now;
        finding.CacheVersion = m_store.NextCacheVersion();
        m_store.UpsertFinding(finding);
        return Task.FromResult(new SinkWriteResult(created, finding.FindingId));
    }

    public Task<bool> AppendEpssAsync(EpssPoint point, CancellationToken ct)
    {
        // EPSS history is appended before the lookup, so points are kept even when no finding has
        // this CVE yet.
        m_store.AppendEpss(point);
        string? id = m_store.ResolveFindingId(point.Cve, AliasType.Cve);
        if (id is null) return Task.FromResult(false);      // history held until the CVE arrives
        CanonicalFinding finding = m_store.GetFinding(id)!;
        finding.EpssScore = point.Probability;
        finding.EpssPercentile = point.Percentile;
        finding.LastRefreshed = m_now();
        finding.CacheVersion = m_store.NextCacheVersion();
        m_store.UpsertFinding(finding);
        return Task.FromResult(true);
    }

    private CanonicalFinding NewFinding(CanonicalFinding candidate)
    {
        // A finding counts as a CVE if its primary identifier starts with "CVE-" in any case, or
        // if any alias has the Cve type.
        bool isCve = candidate.PrimaryIdentifier?.StartsWith("CVE-", StringComparison.OrdinalIgnoreCase) == true
                     || candidate.Aliases.Any(a => a.Type == AliasType.Cve);
        // With sequence 42 in year Y, a CVE finding gets SS-Y-000042 and any other finding gets
        // SSV-Y-00042, each from its own counter.
        string id = isCve
            ? $"SS-{m_now().Year}-{m_store.NextFindingSequence():D6}"
            : $"SSV-{m_now().Year}-{m_store.NextSsvSequence():D5}";
        return new CanonicalFinding { FindingId = id };
    }

    /// <summary>Resolves by any alias; falls back to the open-set primary identifier (§3.3 ④⑤).</summary>
    private string? ResolveExisting(CanonicalFinding candidate)
    {
        // Aliases are tried in order and the first one that resolves wins; the primary identifier
        // is looked up only after that, with no alias type.
        foreach (Alias alias in candidate.Aliases)
        {
            string? id = m_store.ResolveFindingId(alias.Value, alias.Type);
            if (id is not null) return id;
        }

        string? primary = candidate.PrimaryIdentifier;
        if (primary is { Length: > 0 })
            return m_store.ResolveFindingId(primary, null);

        return null;
    }
}
