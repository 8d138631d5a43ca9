using System;
using System.Text.Json.Serialization;

namespace PelteRa.Intelligence.Core.Model;

/// <summary>One normalized alias. <c>IssuingAuthority</c> lives here, never on <see cref="Finding"/>.</summary>
public sealed record Alias(string Value, AliasType Type,
    string? IssuingAuthority = null, double Confidence = 1.0, string? Evidence = null);

/// <summary>
/// The smallest truthful unit. <c>Text</c> is the source's own wording, verbatim
/// and untrimmed. Never truncate, translate, or "clean" a statement.
/// </summary>
public sealed record SourceClaim(string SourceId, ClaimKind Kind,
    string? Text = null, string? CvssVector = null, double? CvssScore = null,
    string? AffectedExpr = null, string? Remediation = null,
    string? RawObjectHash = null, DateTimeOffset? RetrievedUtc = null);

/// <summary>
/// Descriptor for an append-only raw object. Object bytes live on disk at
/// <c>{dataRoot}/raw/{source}/{yyyy}/{MM}/{dd}/{hash}.{ext}</c>; the hash is the
/// PK and the filename. Headers go to a sidecar, never the payload file.
/// </summary>
public sealed record RawObjectMeta(string SourceId, string? ExternalId, string ContentHash,
    string PayloadPath, DateTimeOffset RetrievedUtc,
    DateTimeOffset? SourceModifiedUtc = null, string? ContentType = null,
    string? Headers = null, SignatureStatus Signature = SignatureStatus.NotApplicable,
    string? ParserVersion = null, ParseStatus Parse = ParseStatus.Ok,
    string? SupersededByHash = null, string? FindingId = null);

/// <summary>One point of an FIRST.org EPSS response: probability of exploitation, and rank.</summary>
public sealed record EpssPoint(string Cve, DateTimeOffset ScoreDate, double Probability, double Percentile);

/// <summary>
/// Per-source health, shown in <c>si status</c>. This is how a consumer tells
/// "no findings" apart from "the source is broken and we know nothing."
/// </summary>
public sealed class SyncManifestEntry
{
    /// <summary>
    /// Defaults to empty rather than null so the key is never null; an entry with an empty id
    /// identifies no source.
    /// </summary>
    public string SourceId { get; set; } = string.Empty;
    public string? AdapterVersion { get; set; }
    /// <summary>
    /// Null means no attempt has ever succeeded, which differs from a success that returned
    /// nothing.
    /// </summary>
    public DateTimeOffset? LastSuccessUtc { get; set; }
    /// <summary>
    /// A LastAttemptUtc later than LastSuccessUtc means the latest attempt failed or is still
    /// running.
    /// </summary>
    public DateTimeOffset? LastAttemptUtc { get; set; }
    public string? HighWaterMark { get; set; }
    public DateTimeOffset? WindowStartUtc { get; set; }
    public DateTimeOffset? WindowEndUtc { get; set; }
    public DateTimeOffset? NextPollUtc { get; set; }
    /// <summary>
    /// Zero records alone does not mean a broken feed; read it together with LastSuccessUtc and
    /// LastError.
    /// </summary>
    public long RecordCount { get; set; }
    public string? LatestSourceRevision { get; set; }
    public long CacheVersion { get; set; }
    public string? IntegrityHash { get; set; }
    public string? LastError { get; set; }
    public int RetryCount { get; set; }
    /// <summary>
    /// Stored as received so it can be sent back on the next conditional request; no format is
    /// assumed.
    /// </summary>
    public string? ETag { get; set; }
    /// <summary>
    /// Kept as a string, not a DateTimeOffset, so the value is echoed back unchanged.
    /// </summary>
    public string? LastModified { get; set; }
}
