/*
 * Fetches the OSV vulnerability list with a single conditional GET, parses it with OsvParser,
 * writes each parsed record to the raw sink and returns the counts along with an advanced cursor.
 * The cursor's ETag and LastModified values go out as validators. A not-modified reply returns the
 * same cursor with only RetryCount reset. A 403 or 429 reply becomes a RateLimitException, and any
 * other failure or empty body throws InvalidOperationException.
 */
using PelteRa.Intelligence.Core.Model;
using PelteRa.Intelligence.Sources.Http;

namespace PelteRa.Intelligence.Sources.Adapters.Osv;

/// <summary>
/// OSV.dev open-source vulnerability records (ecosystem/package-keyed).
/// </summary>
public sealed class OsvOptions
{
    public string Url { get; init; } = "https://api.osv.dev/v1/vulns";
    /// <summary>
    /// Passed to RateLimitException.ParseRetryAfter together with the response's Retry-After value.
    /// </summary>
    public TimeSpan RateLimitFallback { get; init; } = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Injectable clock that SyncAsync reads once per sync and passes to the parser as the
    /// retrieval time.
    /// </summary>
    public Func<DateTimeOffset> UtcNow { get; init; } = () => DateTimeOffset.UtcNow;
}

public sealed class OsvAdapter : ISourceAdapter
{
    public const string Id = "osv";

    public SourceDescriptor Descriptor { get; } =
        new(Id, "OSV", FindingType.Osv, TrustTier.T2, "osv/1");

    private readonly IHttpTransport m_http;
    private readonly OsvOptions m_options;

    public OsvAdapter(IHttpTransport http, OsvOptions? options = null)
    {
        m_http = http;
        m_options = options ?? new OsvOptions();
    }

    public async Task<SyncResult> SyncAsync(SyncCursor cursor, IRawSink sink, IProgress<string>? progress, CancellationToken ct)
    {
        var now = m_options.UtcNow();
        var request = new HttpFetchRequest(m_options.Url)
            .With("If-None-Match", cursor.ETag)
            .With("If-Modified-Since", cursor.LastModified);
        var resp = await m_http.SendAsync(request, ct).ConfigureAwait(false);
        if (resp.IsNotModified)
        {
            return new SyncResult { NotModified = true, Next = cursor with { RetryCount = 0 } };
        }
        // A 403 is treated as rate limiting, the same as a 429.
        if (resp.StatusCode is 403 or 429)
        {
            throw new RateLimitException(RateLimitException.ParseRetryAfter(resp.RetryAfter, m_options.RateLimitFallback), "OSV rate limited");
        }
        if (!resp.IsSuccess || resp.Body is null)
        {
            throw new InvalidOperationException($"OSV returned HTTP {resp.StatusCode}.");
        }

        var batch = OsvParser.Parse(resp.Body, Id, now);
        var added = 0;
        var modified = 0;
        foreach (var item in batch.Items)
        {
            var write = await sink.WriteAsync(Id, item, ct).ConfigureAwait(false);
            // The sink reports whether the write created a record; every other write is counted as
            // modified.
            if (write.Created)
            {
                added++;
            }
            else
            {
                modified++;
            }
        }
        // The newest modified time in the batch is stored in round-trip "O" format; if the batch
        // has none, the previous mark is kept.
        var hwm = batch.MaxModified?.ToString("O") ?? cursor.HighWaterMark;
        // A response validator replaces the stored one only when the response carries it, so a
        // reply without an ETag keeps the old ETag.
        var next = cursor with { HighWaterMark = hwm, ETag = resp.ETag ?? cursor.ETag, LastModified = resp.LastModified ?? cursor.LastModified, RetryCount = 0 };
        progress?.Report($"OSV: {batch.Items.Count} records ({added} new, {modified} updated), {batch.DeadLetters.Count} unparseable");
        return new SyncResult { Added = added, Modified = modified, Unparseable = batch.DeadLetters.Count, DeadLetters = batch.DeadLetters, Next = next };
    }
}
