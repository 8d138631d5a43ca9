/*
 * Fetches the CVE List recent window with a conditional GET keyed by the cursor's ETag and
 * Last-Modified, parses it into per-CVE items, writes each to the raw sink, and returns counts
 * plus the next cursor. CveListParser is pure and static: each record becomes a SyncItem holding
 * its raw JSON bytes and a candidate CanonicalFinding built from cveMetadata, the CNA container
 * and any ADP containers. The adapter relies on the parser's MaxModified to advance the high-water
 * mark, while the ETag and Last-Modified headers are what let an unchanged window short-circuit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PelteRa.Intelligence.Core.Indexing;
using PelteRa.Intelligence.Core.Model;
using PelteRa.Intelligence.Core.Storage;
using PelteRa.Intelligence.Sources.Http;

namespace PelteRa.Intelligence.Sources.Adapters.CveList;

/// <summary>
/// Per-adapter settings; UtcNow is injectable so that the retrieval timestamp stamped on every
/// claim can be fixed.
/// </summary>
public sealed class CveListOptions
{
    public string Url { get; init; } = "https://cveawg.mitre.org/api/cve";
    public TimeSpan RateLimitFallback { get; init; } = TimeSpan.FromSeconds(30);
    public Func<DateTimeOffset> UtcNow { get; init; } = () => DateTimeOffset.UtcNow;
}

/// <summary>
/// CVE List V5: a DUMP source. The feed modifies individual CVEs, so a date
/// cursor would silently miss edits — every sync re-reads the whole recent.json
/// instead (a couple of requests and bounded bytes).
/// </summary>
public sealed class CveListAdapter : ISourceAdapter
{
    /// <summary>
    /// Used both as the sink key for writes and as the source id on every dead letter the parser
    /// emits.
    /// </summary>
    public const string Id = "cvelist";
    private readonly IHttpTransport m_http;
    private readonly CveListOptions m_options;

    /// <summary>
    /// A null options argument falls back to the defaults declared in CveListOptions.
    /// </summary>
    public CveListAdapter(IHttpTransport http, CveListOptions? options = null)
    {
        m_http = http;
        m_options = options ?? new CveListOptions();
    }

    public SourceDescriptor Descriptor { get; } = new(
        Id, "CVE List V5", FindingType.Cve, TrustTier.T2, "cvelist/1");

    public async Task<SyncResult> SyncAsync(SyncCursor cursor, IRawSink sink,
        IProgress<string>? progress, CancellationToken ct)
    {
        // Captured once, so every claim from this sync carries the same retrieval time.
        var now = m_options.UtcNow();

        // -- 1. The recent window ------------------------------------------

        var request = new HttpFetchRequest(m_options.Url)
            .With("If-None-Match", cursor.ETag)
            .With("If-Modified-Since", cursor.LastModified);
        // Both conditional headers come from the previous cursor; when no earlier sync recorded
        // them, the values passed to With are whatever the cursor holds.
        var resp = await m_http.SendAsync(request, ct).ConfigureAwait(false);
        if (resp.IsNotModified)
        {
            // An unchanged window writes nothing and keeps the existing validators, only clearing
            // the retry count.
            return new SyncResult { NotModified = true, Next = cursor with { RetryCount = 0 } };
        }
        // Both 403 and 429 are treated as rate limiting; the wait comes from Retry-After, or
        // RateLimitFallback (30 seconds by default) when that header is absent or unparseable.
        if (resp.StatusCode is 403 or 429)
        {
            throw new RateLimitException(
                RateLimitException.ParseRetryAfter(resp.RetryAfter, m_options.RateLimitFallback),
                "CVE List rate limited");
        }
        if (!resp.IsSuccess || resp.Body is null)
        {
            throw new InvalidOperationException($"CVE List returned HTTP {resp.StatusCode}.");
        }

        // Malformed JSON at the top level throws from JsonDocument.Parse outside the per-record
        // try, so it fails the whole sync rather than dead-lettering.
        var batch = CveListParser.Parse(resp.Body, Id, now);

        // -- 2. Persist ------------------------------------------------------

        var added = 0;
        var modified = 0;
        foreach (var item in batch.Items)
        {
            // Any write the sink does not report as created is counted as modified.
            var write = await sink.WriteAsync(Id, item, ct).ConfigureAwait(false);
            if (write.Created)
            {
                added++;
            }
            else
            {
                modified++;
            }
        }

        // Stored in round-trip "O" format; if no record in the window carried a parseable
        // dateUpdated, the previous mark is kept.
        var highWaterMark = batch.MaxModified?.ToString("O") ?? cursor.HighWaterMark;
        // Header validators fall back to the old cursor values when the response omits them, so a
        // later sync can still send a conditional request.
        var next = cursor with
        {
            HighWaterMark = highWaterMark,
            ETag = resp.ETag ?? cursor.ETag,
            LastModified = resp.LastModified ?? cursor.LastModified,
            RetryCount = 0,
        };
        progress?.Report($"CVE List: {batch.Items.Count} records ({added} new, {modified} updated), {batch.DeadLetters.Count} unparseable");
        return new SyncResult
        {
            Added = added,
            Modified = modified,
            Unparseable = batch.DeadLetters.Count,
            DeadLetters = batch.DeadLetters,
            Next = next,
        };
    }
}

/// <summary>The parse result from one recent.json window.</summary>
public sealed record CveListBatch(
    IReadOnlyList<SyncItem> Items,
    IReadOnlyList<DeadLetter> DeadLetters,
    DateTimeOffset? MaxModified);

/// <summary>
/// Parses one recent.json body into per-CVE sync items. Pure: the bytes in, the
/// candidate tuples and dead-letters out. A bad record (no cveMetadata, no
/// cveId) dead-letters alone rather than failing the window.
/// </summary>
public static class CveListParser
{
    /// <summary>Container source for the CNA record, and 'cvelist-adp' for each ADP.</summary>
    public const string CnaSource = "cvelist-cna";
    public const string AdpSource = "cvelist-adp";

    /// <summary>
    /// Accepts either a JSON array of CVE records or a single record object, which is wrapped as a
    /// one-element sequence.
    /// </summary>
    public static CveListBatch Parse(byte[] body, string sourceId, DateTimeOffset retrievedUtc)
    {
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        var records = root.ValueKind == JsonValueKind.Array
            ? (IEnumerable<JsonElement>)root.EnumerateArray()
            : new[] { root };

        var items = new List<SyncItem>();
        var dead = new List<DeadLetter>();
        DateTimeOffset? maxModified = null;

        foreach (var rec in records)
        {
            // Placeholder id used in a dead letter when the failure happens before cveId has been
            // read.
            var id = "(unknown)";
            try
            {
                // A record without cveMetadata is dead-lettered with its raw text and skipped; the
                // other records continue.
                if (!rec.TryGetProperty("cveMetadata", out var meta))
                {
                    dead.Add(new DeadLetter(sourceId, id, "missing cveMetadata",
                        System.Text.Encoding.UTF8.GetBytes(rec.GetRawText())));
                    continue;
                }
                // A missing or non-string cveId throws FormatException, which the catch below
                // turns into a dead letter for this record only.
                id = GetString(meta, "cveId") ?? throw new FormatException("record has no cveId");
                var raw = System.Text.Encoding.UTF8.GetBytes(rec.GetRawText());
                // The hash of the record's own bytes is attached to every claim built from it,
                // tying each claim to the exact stored blob.
                var hash = RawBlobStore.HashOf(raw);

                var candidate = BuildCandidate(rec, meta, id, hash, retrievedUtc);
                // Tracks the latest dateUpdated in the window; records dated 2024-03-01 and
                // 2024-05-10 give a MaxModified of 2024-05-10.
                if (candidate.LastSourceModified is { } m && (maxModified is null || m > maxModified))
                {
                    maxModified = m;
                }
                items.Add(new SyncItem(id, raw, "application/json",
                    candidate.LastSourceModified, candidate));
            }
            catch (Exception e) when (e is JsonException or FormatException or InvalidOperationException)
            {
                // Only JSON, format and invalid-operation errors are caught; any other exception
                // type escapes and aborts the parse.
                dead.Add(new DeadLetter(sourceId, id, e.Message,
                    System.Text.Encoding.UTF8.GetBytes(rec.GetRawText())));
            }
        }

        return new CveListBatch(items, dead, maxModified);
    }

    // -- cveMetadata -------------------------------------------------------

    private static CanonicalFinding BuildCandidate(JsonElement rec, JsonElement meta,
        string id, string hash, DateTimeOffset retrievedUtc)
    {
        // State is matched case-insensitively against "REJECTED"; any other value, including a
        // missing state, yields Active.
        var state = GetString(meta, "state");
        var candidate = new CanonicalFinding
        {
            Type = FindingType.Cve,
            PrimaryIdentifier = id,
            Published = ParseDate(GetString(meta, "datePublished")),
            LastSourceModified = ParseDate(GetString(meta, "dateUpdated")),
            State = string.Equals(state, "REJECTED", StringComparison.OrdinalIgnoreCase)
                ? FindingState.Rejected
                : FindingState.Active,
            Confidence = SourceConfidence.Authoritative,
        };
        // The CVE id is always registered as its own alias with full confidence.
        candidate.Aliases.Add(new Alias(id, AliasType.Cve, "MITRE", 1.0, null));

        // A record without containers still yields a metadata-only finding, with dates, state and
        // alias but no description, metrics or ranges.
        if (!rec.TryGetProperty("containers", out var containers))
        {
            return candidate;
        }

        // -- the CNA container: the canonical description and its metrics ---

        if (containers.TryGetProperty("cna", out var cna))
        {
            // Title and canonical description come only from the CNA container; ADP containers
            // never set them.
            candidate.Title = GetString(cna, "title");
            var description = SelectEnglish(cna, "descriptions");
            candidate.CanonicalDescription = description;
            // A description claim is added only when the selected text is non-blank.
            if (!string.IsNullOrWhiteSpace(description))
            {
                candidate.SourceClaims.Add(new SourceClaim(CnaSource, ClaimKind.Description,
                    description, null, null, null, null, hash, retrievedUtc));
            }
            ReadProblemTypes(cna, candidate);
            ReadMetrics(cna, candidate, CnaSource, hash, retrievedUtc, setWorst: true);
            ReadAffected(cna, candidate);
        }

        // -- ADP containers add to the floors, never into the CNA claim ------

        if (containers.TryGetProperty("adp", out var adps) && adps.ValueKind == JsonValueKind.Array)
        {
            // Each ADP contributes CWEs, metric claims and ranges under the ADP source name; it
            // also competes for CvssWorst because setWorst is true here as well.
            foreach (var adp in adps.EnumerateArray())
            {
                ReadProblemTypes(adp, candidate);
                ReadMetrics(adp, candidate, AdpSource, hash, retrievedUtc, setWorst: true);
                ReadAffected(adp, candidate);
            }
        }
        return candidate;
    }

    private static void ReadProblemTypes(JsonElement container, CanonicalFinding f)
    {
        // A missing or non-array problemTypes leaves the finding unchanged.
        if (!container.TryGetProperty("problemTypes", out var pts) || pts.ValueKind != JsonValueKind.Array)
        {
            return;
        }
        foreach (var pt in pts.EnumerateArray())
        {
            if (!pt.TryGetProperty("descriptions", out var ds) || ds.ValueKind != JsonValueKind.Array)
            {
                continue;
            }
            foreach (var d in ds.EnumerateArray())
            {
                var cwe = GetString(d, "cweId");   // e.g. "CWE-79"
                // An empty cweId is ignored, and an id already in the list, such as one repeated
                // by both CNA and an ADP, is not added again.
                if (!string.IsNullOrEmpty(cwe) && !f.Cwe.Contains(cwe))
                {
                    f.Cwe.Add(cwe);
                }
            }
        }
    }

    private static void ReadMetrics(JsonElement container, CanonicalFinding f,
        string source, string hash, DateTimeOffset retrievedUtc, bool setWorst)
    {
        if (!container.TryGetProperty("metrics", out var metrics) || metrics.ValueKind != JsonValueKind.Array)
        {
            return;
        }
        foreach (var metric in metrics.EnumerateArray())
        {
            // Each metric entry is checked for every CVSS version key, so an entry carrying both
            // v3.1 and v2.0 produces two claims.
            foreach (var key in new[] { "cvssV4_0", "cvssV3_1", "cvssV3_0", "cvssV2_0" })
            {
                if (!metric.TryGetProperty(key, out var cvss))
                {
                    continue;
                }
                // A version block without a numeric baseScore is skipped entirely, even when it
                // has a vector.
                if (!cvss.TryGetProperty("baseScore", out var scoreEl) || scoreEl.ValueKind != JsonValueKind.Number)
                {
                    continue;
                }
                var score = scoreEl.GetDouble();
                var vector = GetString(cvss, "vectorString");
                f.SourceClaims.Add(new SourceClaim(source, ClaimKind.Cvss, null, vector, score,
                    null, null, hash, retrievedUtc));
                // CvssWorst keeps the maximum across all versions and containers; scores of 7.5
                // (v2) and 9.8 (v3.1) leave 9.8.
                if (setWorst && (f.CvssWorst is null || score > f.CvssWorst))
                {
                    f.CvssWorst = score;
                }
            }
        }
    }

    /// <summary>
    /// CVE affected[] → the vendor-neutral range vocabulary, one range per CPE.
    /// This is the same affected data the nvd adapter emits, so an OSV or
    /// advisory range for the same product reconciles on the shared normalized
    /// CPE key — which is why a feed that adds explicit CPE must still emit the
    /// range rather than a free-text product string that never correlates.
    /// </summary>
    private static void ReadAffected(JsonElement container, CanonicalFinding f)
    {
        if (!container.TryGetProperty("affected", out var affected) || affected.ValueKind != JsonValueKind.Array)
        {
            return;
        }
        foreach (var product in affected.EnumerateArray())
        {
            // CPEs name the product; without any CPE a free-text product range
            // remains the fallback, which still never correlates — but such a
            // record should not be silently dropped on the floors either.
            var cpeBases = new List<string>();
            // Every non-empty CPE string is recorded on the finding once, but only CPEs for which
            // CpeBase yields a key become range identifiers.
            if (product.TryGetProperty("cpes", out var cpes) && cpes.ValueKind == JsonValueKind.Array)
            {
                foreach (var cpeEl in cpes.EnumerateArray())
                {
                    if (cpeEl.ValueKind != JsonValueKind.String)
                    {
                        continue;
                    }
                    var cpe = cpeEl.GetString();
                    if (string.IsNullOrEmpty(cpe))
                    {
                        continue;
                    }
                    if (!f.Cpe.Contains(cpe))
                    {
                        f.Cpe.Add(cpe);
                    }
                    var bkey = IdentifierKeys.CpeBase(cpe);
                    if (bkey is not null)
                    {
                        cpeBases.Add(bkey);
                    }
                }
            }
            // Without a versions array the product contributes its CPEs only, with no ranges.
            if (!product.TryGetProperty("versions", out var versions) || versions.ValueKind != JsonValueKind.Array)
            {
                continue;
            }
            foreach (var range in versions.EnumerateArray())
            {
                // Only entries whose status is "affected" (any case) become ranges; "unaffected"
                // or "unknown" entries are skipped.
                if (!string.Equals(GetString(range, "status"), "affected", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var versionType = GetString(range, "versionType");
                if (string.Equals(versionType, "git", StringComparison.OrdinalIgnoreCase))
                {
                    continue;   // commit-keyed, not comparable — same exclusion as OSV
                }
                // The versionType is mapped to a scheme before the bounds are read, so every range
                // from this entry shares it.
                var scheme = SchemeForVersionType(versionType);
                var exact = GetString(range, "version");
                // "0", "*", the empty string and a missing version all mean affected from the
                // start, so introduced stays null.
                var introduced = exact is null or "0" or "*" or "" ? null : exact;
                var fixedVersion = GetString(range, "lessThan");
                var lastAffected = GetString(range, "lessThanOrEqual");
                // A bare version such as "1.2.0" with no upper bound becomes introduced 1.2.0 and
                // lastAffected 1.2.0, affecting that version alone.
                if (introduced is not null && fixedVersion is null && lastAffected is null)
                {
                    lastAffected = introduced;   // a point version: affected exactly there
                }
                // An entry with no bound at all, for example version "*" alone, carries no usable
                // range and is dropped.
                if (introduced is null && fixedVersion is null && lastAffected is null)
                {
                    continue;
                }
                // This also covers products whose CPEs all failed to yield a base key.
                if (cpeBases.Count == 0)
                {
                    // No identification at all: a free-text product range (the
                    // legacy shape — it will not CPE-correlate, but neither is
                    // it discarded).
                    AddRange(f, new AffectedRange(null, null, introduced, fixedVersion,
                        lastAffected, false, scheme));
                }
                else
                {
                    // The same bounds are repeated once per CPE base, so two CPEs give two ranges
                    // differing only in the identifier.
                    foreach (var cpe in cpeBases)
                    {
                        AddRange(f, new AffectedRange("cpe", cpe, introduced, fixedVersion,
                            lastAffected, false, scheme));
                    }
                }
            }
        }
    }

    private static void AddRange(CanonicalFinding f, AffectedRange range)
    {
        // Equality is whatever AffectedRange defines, so the same range contributed again by
        // another container or product is not duplicated.
        if (!f.AffectedRanges.Contains(range))
        {
            f.AffectedRanges.Add(range);
        }
    }

    /// <summary>
    /// Compared case-insensitively; "python" maps to "pep440", both "debian" and "deb" map to
    /// "deb", and null or unknown types map to "generic".
    /// </summary>
    private static string SchemeForVersionType(string? versionType) => (versionType ?? string.Empty).ToLowerInvariant() switch
    {
        "semver" => "semver",
        "python" => "pep440",
        "maven" => "maven",
        "rpm" => "rpm",
        "debian" or "deb" => "deb",
        "go" => "go",
        _ => "generic",
    };

    // -- helpers -------------------------------------------------------------

    /// <summary>Prefer the English description; fall back to any.</summary>
    private static string? SelectEnglish(JsonElement parent, string arrayName)
    {
        if (!parent.TryGetProperty(arrayName, out var arr) || arr.ValueKind != JsonValueKind.Array)
        {
            return null;
        }
        // Holds the first non-null value seen, returned only when no English entry exists.
        string? any = null;
        foreach (var d in arr.EnumerateArray())
        {
            var value = GetString(d, "value");
            if (value is null)
            {
                continue;
            }
            any ??= value;
            var lang = GetString(d, "lang");
            // A prefix match, so "en" and "en-US" both qualify; the first English entry wins even
            // if a non-English one came earlier.
            if (lang?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true)
            {
                return value;
            }
        }
        return any;
    }

    /// <summary>
    /// A timestamp without an offset is read as UTC, and all results are normalised to UTC; blank
    /// or unparseable input yields null rather than throwing.
    /// </summary>
    private static DateTimeOffset? ParseDate(string? s) =>
        string.IsNullOrWhiteSpace(s)
            ? null
            : DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d) ? d : null;

    /// <summary>
    /// A property that is absent or not a JSON string, such as a number or null, reads as null.
    /// </summary>
    private static string? GetString(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
