/*
 * Downloads the EPSS scores CSV using conditional headers from the cursor, stores the raw body,
 * parses it, and appends each score point to the sink, counting the points the sink reports as
 * applied. The cursor carries ETag, Last-Modified and a content hash used as the high-water mark.
 * A 304 or an unchanged hash ends the sync without appending anything. A 403 or 429 becomes a
 * RateLimitException carrying a delay; any other non-success status or a missing body throws.
 */
using FindingType = PelteRa.Intelligence.Core.Model.FindingType;
using RawBlobStore = PelteRa.Intelligence.Core.Storage.RawBlobStore;
using TrustTier = PelteRa.Intelligence.Core.Model.TrustTier;

namespace PelteRa.Intelligence.Sources.Adapters.Epss;

public sealed class EpssOptions
{
    public const string DefaultUrl = "https://epss.cyentia.com/epss_scores-current.csv.gz";

    /// <summary>Defaults to the documented stable endpoint.</summary>
    public string CsvUrl { get; init; } = DefaultUrl;
    /// <summary>
    /// Delay used when a 403 or 429 response carries no usable Retry-After value.
    /// </summary>
    public TimeSpan RateLimitFallback { get; init; } = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Injectable clock, read once per sync, so tests can fix the timestamp given to the stored
    /// document and the parser.
    /// </summary>
    public Func<DateTimeOffset> UtcNow { get; init; } = static () => DateTimeOffset.UtcNow;
}

/// <summary>FIRST EPSS scores CSV.</summary>
public sealed class EpssAdapter : ISourceAdapter
{
    public const string Id = "epss";

    private readonly Http.IHttpTransport m_http;
    private readonly EpssOptions m_options;

    public EpssAdapter(Http.IHttpTransport http, EpssOptions? options = null)
    {
        m_http = http;
        m_options = options ?? new EpssOptions();
    }

    public SourceDescriptor Descriptor { get; } = new(Id, "FIRST EPSS", FindingType.Cve,
        TrustTier.T4, AdapterVersion: "epss/1");

    public async Task<SyncResult> SyncAsync(SyncCursor cursor, IRawSink sink,
                                             IProgress<string>? progress, CancellationToken ct)
    {
        // Taken once so the stored blob and every parsed point share the same retrieval time.
        var now = m_options.UtcNow();
        var request = new Http.HttpFetchRequest(m_options.CsvUrl)
            .With("If-None-Match", cursor.ETag)
            .With("If-Modified-Since", cursor.LastModified);

        Http.HttpFetchResult resp = await m_http.SendAsync(request, ct).ConfigureAwait(false);

        if (resp.IsNotModified)
        {
            // Only the retry count is reset; validators and hash stay as they were because no body
            // was received.
            return new SyncResult { NotModified = true, Next = cursor with { RetryCount = 0 } };
        }

        if (resp.StatusCode is 403 or 429)
        {
            throw new Http.RateLimitException(
                Http.RateLimitException.ParseRetryAfter(resp.RetryAfter, m_options.RateLimitFallback),
                "EPSS rate limited");
        }

        if (!resp.IsSuccess || resp.Body == null)
        {
            throw new InvalidOperationException($"EPSS returned HTTP {resp.StatusCode}.");
        }

        // Guard on content, not only the status: an unchanged body served with 200 must not be appended again.
        string hash = RawBlobStore.HashOf(resp.Body);
        // Validators fall back to the previous values when the response omits them, so the next
        // conditional request still sends something.
        var next = cursor with { HighWaterMark = hash, ETag = resp.ETag ?? cursor.ETag,
                                 LastModified = resp.LastModified ?? cursor.LastModified, RetryCount = 0 };
        if (string.Equals(hash, cursor.HighWaterMark, StringComparison.Ordinal))
        {
            progress?.Report("EPSS: scores unchanged");
            return new SyncResult { NotModified = true, Next = next };
        }

        // The body is stored before parsing. If parsing throws, the document is already written,
        // but no new cursor is returned, so the next sync fetches it again.
        await sink.PutDocumentAsync(Id, "epss-scores", resp.Body, "text/csv", now, ct).ConfigureAwait(false);

        EpssFile file = EpssCsvParser.Parse(resp.Body, now);

        int updated = 0;
        foreach (var point in file.Points)
        {
            // Only points for which the sink returns true are counted. For example, 1000 parsed
            // points with 40 accepted gives Modified = 40.
            if (await sink.AppendEpssAsync(point, ct).ConfigureAwait(false))
            {
                updated++;
            }
        }

        progress?.Report($"EPSS: {file.Points.Count} scores for {file.ScoreDate:yyyy-MM-dd}, {updated} findings updated");

        return new SyncResult { Modified = updated, Next = next };
    }
}
