/*
 * Records passed between source adapters and the sync pipeline: a source's identity and trust
 * tier, a resumable sync cursor, each fetched item with its candidate finding, items set aside
 * with a reason, and the outcome of a sink write. SyncCursor holds a high-water mark, HTTP
 * validators and a retry count, and is either started empty or rebuilt from a manifest entry.
 */
using PelteRa.Intelligence.Core.Model;
using PelteRa.Intelligence.Sources.Http;

namespace PelteRa.Intelligence.Sources.Adapters;

public sealed record SourceDescriptor(
    string SourceId,
    string DisplayName,
    FindingType DefaultFindingType,
    TrustTier Trust,
    string AdapterVersion);

public sealed record SyncCursor
{
    public string SourceId { get; init; } = string.Empty;
    public string? HighWaterMark { get; init; }
    public string? ETag { get; init; }
    public string? LastModified { get; init; }
    public int RetryCount { get; init; }

    /// <summary>
    /// Every optional field starts null and RetryCount starts at zero.
    /// </summary>
    public static SyncCursor Initial(string sourceId) => new() { SourceId = sourceId };

    public static SyncCursor FromManifest(SyncManifestEntry e) => new()
    {
        SourceId = e.SourceId,
        HighWaterMark = e.HighWaterMark,
        ETag = e.ETag,
        LastModified = e.LastModified,
        RetryCount = e.RetryCount,
    };
}

/// <summary>One item: raw payload + its candidate canonical finding.</summary>
public sealed record SyncItem(
    string ExternalId,
    byte[] Payload,
    string ContentType,
    DateTimeOffset? SourceModified,
    CanonicalFinding Candidate);

public sealed record DeadLetter(string SourceId, string ExternalId, string Reason, byte[] Payload);

public sealed record SinkWriteResult(bool Created, string FindingId);
