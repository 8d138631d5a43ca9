/*
 * Fetches the known-exploited-vulnerabilities catalogue as one JSON document, archives it, and
 * passes each parsed entry to the sink as an enrichment that may create a new finding. SyncAsync
 * sends a conditional request built from the cursor's validators. A 304 ends the sync with the
 * retry count reset. A 403 or 429 raises a rate-limit exception, and any other failure throws. A
 * 200 whose body hashes to the cursor's high-water mark is also reported as not modified.
 */
using System.Text.Json;
using PelteRa.Intelligence.Core.Indexing;
using PelteRa.Intelligence.Core.Model;
using PelteRa.Intelligence.Core.Storage;
using PelteRa.Intelligence.Sources.Http;

namespace PelteRa.Intelligence.Sources.Adapters.Kev;

public sealed class KevOptions
{
    public const string DefaultUrl =
        "https://www.cisa.gov/sites/default/files/feeds/known_exploited_vulnerabilities.json";

    public string CatalogUrl { get; init; } = DefaultUrl;

    /// <summary>Backoff used when the response has no Retry-After.</summary>
    public TimeSpan RateLimitFallback { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Injectable clock, read once per sync to timestamp the archived document.
    /// </summary>
    public Func<DateTimeOffset> UtcNow { get; init; } = () => DateTimeOffset.UtcNow;
}

/// <summary>
/// CISA KEV catalogue source. The catalogue is one document, hashed to detect
/// changes; each entry enriches the shared finding through the sink.
/// </summary>
public sealed class KevCatalogAdapter : ISourceAdapter
{
    public const string Id = "kev";

    private readonly IHttpTransport m_http;
    private readonly KevOptions m_options;

    public SourceDescriptor Descriptor { get; } = new(
        Id, "CISA KEV", FindingType.Cve, TrustTier.T1, "kev/1");

    public KevCatalogAdapter(IHttpTransport http, KevOptions? options = null)
    {
        m_http = http;
        m_options = options ?? new KevOptions();
    }

    public async Task<SyncResult> SyncAsync(
        SyncCursor cursor, IRawSink sink, IProgress<string>? progress, CancellationToken ct)
    {
        DateTimeOffset now = m_options.UtcNow();

        // Validators come from the previous cursor, so an unchanged catalogue can be answered with
        // 304 and no body.
        var request = new HttpFetchRequest(m_options.CatalogUrl)
            .With("If-None-Match", cursor.ETag)
            .With("If-Modified-Since", cursor.LastModified);

        var resp = await m_http.SendAsync(request, ct).ConfigureAwait(false);

        if (resp.IsNotModified)
        {
            return new SyncResult { NotModified = true, Next = cursor with { RetryCount = 0 } };
        }

        // 403 is handled the same way as 429: the delay comes from Retry-After, or from
        // RateLimitFallback when that header is absent.
        if (resp.StatusCode is 403 or 429)
        {
            throw new RateLimitException(
                RateLimitException.ParseRetryAfter(resp.RetryAfter, m_options.RateLimitFallback),
                "KEV rate limited");
        }

        if (!resp.IsSuccess || resp.Body is null)
        {
            throw new InvalidOperationException($"KEV returned HTTP {resp.StatusCode}.");
        }

        string docHash = RawBlobStore.HashOf(resp.Body);
        // The next cursor is built before the hash check, so even an unchanged body refreshes the
        // validators. It keeps the previous ETag or Last-Modified when the response omits one.
        var next = cursor with
        {
            HighWaterMark = docHash,
            ETag = resp.ETag ?? cursor.ETag,
            LastModified = resp.LastModified ?? cursor.LastModified,
            RetryCount = 0,
        };

        // Second guard for a server that ignores the validators: identical bytes give an identical
        // hash, and the sync stops before anything is archived or enriched.
        if (string.Equals(docHash, cursor.HighWaterMark, StringComparison.Ordinal))
        {
            progress?.Report("KEV: catalogue unchanged");
            return new SyncResult { NotModified = true, Next = next };
        }

        // Archive the catalogue document.
        await sink.PutDocumentAsync(Id, "kev-catalog", resp.Body, "application/json", now, ct)
            .ConfigureAwait(false);

        var catalogue = KevParser.Parse(resp.Body);

        int added = 0, modified = 0;
        foreach (var candidate in catalogue.Candidates)
        {
            // Every candidate whose result is not Created counts as modified, whether or not the
            // enrichment changed anything.
            var result = await sink.EnrichAsync(Id, candidate, createIfMissing: true, ct).ConfigureAwait(false);
            if (result.Created)
            {
                added++;
            }
            else
            {
                modified++;
            }
        }

        progress?.Report($"KEV: {catalogue.Candidates.Count} entries (catalogVersion {catalogue.CatalogVersion})");

        return new SyncResult { Added = added, Modified = modified, Next = next };
    }
}
