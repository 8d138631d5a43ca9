/*
 * Pulls CVE records from the NVD CVE 2.0 REST API page by page, writes each parsed item to the raw
 * sink, and returns counts together with an advanced cursor. SyncAsync walks startIndex and calls
 * Fetch for each page. Fetch builds the query from the options and the cursor's watermark, and
 * sends the cached validators on the first page only. The newest last-modified time seen across
 * pages becomes the next watermark. A not-modified reply ends the run early, and a 403 or 429
 * becomes a RateLimitException.
 */
using System.Globalization;
using System.Text;
using PelteRa.Intelligence.Core.Storage;
using PelteRa.Intelligence.Sources.Http;
namespace PelteRa.Intelligence.Sources.Adapters.Nvd;

/// <summary>NVD CVE 2.0 REST adapter.</summary>
public sealed class NvdCveAdapter : ISourceAdapter
{
    public const string Id = "nvd";
    public SourceDescriptor Descriptor { get; } = new(Id, "NVD CVE 2.0", Core.Model.FindingType.Cve, Core.Model.TrustTier.T3, "nvd-2.0/1");

    private readonly IHttpTransport m_http;
    private readonly NvdOptions m_options;

    public NvdCveAdapter(IHttpTransport http, NvdOptions? options = null) { m_http = http; m_options = options ?? new NvdOptions(); }

    public async Task<SyncResult> SyncAsync(SyncCursor cursor, IRawSink sink, IProgress<string>? progress, CancellationToken ct)
    {
        var now = m_options.UtcNow();
        int added = 0, modified = 0;
        var deadLetters = new List<DeadLetter>();
        // Seeding the maximum with the previous watermark means pages holding older modified times
        // never move the cursor backwards.
        var maxLastModified = ParseCursorWatermark(cursor.HighWaterMark);
        string? etag = cursor.ETag, lastModified = cursor.LastModified;

        // total starts at int.MaxValue so the loop runs at least once; the first parsed page
        // replaces it with the server's count.
        int startIndex = 0, total = int.MaxValue, pages = 0;
        while (startIndex < total)
        {
            ct.ThrowIfCancellationRequested();
            var result = await Fetch(cursor, startIndex, now, ct).ConfigureAwait(false);

            if (result.IsNotModified) // overlapped window already covered — legitimately caught up
            {
                progress?.Report("NVD: not modified since last sync");
                // Only RetryCount is reset here; the watermark, ETag and Last-Modified carry over
                // unchanged.
                return new SyncResult { NotModified = true, Next = cursor with { RetryCount = 0 } };
            }
            if (result.StatusCode is 403 or 429) throw new RateLimitException(RateLimitException.ParseRetryAfter(result.RetryAfter, m_options.RateLimitFallback), "NVD rate limited");
            if (!result.IsSuccess || result.Body is null) throw new InvalidOperationException($"NVD returned HTTP {result.StatusCode}.");

            etag = result.ETag ?? etag;
            lastModified = result.LastModified ?? lastModified;
            var page = NvdResponseParser.Parse(result.Body, Id, now);
            // When TotalResults is zero or absent, the page's own item count is used instead. For
            // example, a page of 3 items with no total gives total 3, and the loop ends once
            // startIndex reaches 3.
            total = page.TotalResults > 0 ? page.TotalResults : page.Items.Count;

            foreach (var item in page.Items)
            {
                var write = await sink.WriteAsync(Id, item, ct).ConfigureAwait(false);
                if (write.Created) added++; else modified++;
            }
            deadLetters.AddRange(page.DeadLetters);
            if (page.MaxLastModified is { } m && (maxLastModified is null || m > maxLastModified)) maxLastModified = m;

            pages++;
            var pageSize = page.ResultsPerPage > 0 ? page.ResultsPerPage : m_options.ResultsPerPage;
            // Advancing by the larger of the reported page size and the received item count keeps
            // the index moving forward. With resultsPerPage 2000 and 2000 items, startIndex goes
            // from 0 to 2000.
            startIndex += Math.Max(pageSize, page.Items.Count);
            progress?.Report($"NVD: page {pages}, {added + modified}/{total} processed");
            // An empty page, or reaching MaxPages when it is above zero, stops the loop even if
            // total says more records remain.
            if (page.Items.Count == 0 || (m_options.MaxPages > 0 && pages >= m_options.MaxPages)) break;
        }

        // If no item carried a modified time and there was no prior watermark, the watermark falls
        // back to this run's start time.
        var next = cursor with
        {
            HighWaterMark = (maxLastModified ?? now).ToString("O", CultureInfo.InvariantCulture),
            ETag = etag, LastModified = lastModified, RetryCount = 0
        };
        return new SyncResult { Added = added, Modified = modified, Unparseable = deadLetters.Count, DeadLetters = deadLetters, Next = next };
    }

    private Task<HttpFetchResult> Fetch(SyncCursor cursor, int startIndex, DateTimeOffset now, CancellationToken ct)
    {
        var url = new StringBuilder(m_options.BaseUrl);
        url.Append("?resultsPerPage=").Append(m_options.ResultsPerPage);
        url.Append("&startIndex=").Append(startIndex);

        var since = ParseCursorWatermark(cursor.HighWaterMark);
        // Without a parseable watermark no date window is sent at all.
        if (since is not null)
        {
            // For example, a watermark of 10:00 with the default 5-minute overlap queries from
            // 09:55 up to now.
            var start = since.Value - m_options.Overlap; // re-poll overlap window: a boundary CVE may have been mid-publication last run
            url.Append("&lastModStartDate=").Append(Uri.EscapeDataString(NvdDate(start)));
            // The end date is the `now` captured once per sync, so every page of a run uses the
            // same window.
            url.Append("&lastModEndDate=").Append(Uri.EscapeDataString(NvdDate(now)));
        }

        // The validators go on the first request only; later pages pass null for both headers.
        var request = new HttpFetchRequest(url.ToString())
            .With("apiKey", m_options.ApiKey)
            .With("If-None-Match", startIndex == 0 ? cursor.ETag : null)
            .With("If-Modified-Since", startIndex == 0 ? cursor.LastModified : null);
        return m_http.SendAsync(request, ct);
    }

    /// <summary>
    /// Reads back the round-trip "O" string stored in HighWaterMark. Blank or unparseable text
    /// yields null, which means no date filter.
    /// </summary>
    private static DateTimeOffset? ParseCursorWatermark(string? v) =>
        string.IsNullOrWhiteSpace(v) ? null : DateTimeOffset.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) ? d : null;

    /// <summary>
    /// Converts to UTC and formats with milliseconds and no offset suffix.
    /// </summary>
    private static string NvdDate(DateTimeOffset d) => d.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);
}

public sealed class NvdOptions
{
    public const string DefaultBaseUrl = "https://services.nvd.nist.gov/rest/json/cves/2.0";
    public string BaseUrl { get; init; } = DefaultBaseUrl;
    public string? ApiKey { get; init; }
    public int ResultsPerPage { get; init; } = 2000;
    public TimeSpan Overlap { get; init; } = TimeSpan.FromMinutes(5);
    /// <summary>Delay when a 403/429 carries no Retry-After.</summary>
    public TimeSpan RateLimitFallback { get; init; } = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Zero, the default, places no page limit on a sync.
    /// </summary>
    public int MaxPages { get; init; }
    /// <summary>
    /// Replaceable so a run can use a fixed clock; SyncAsync reads it once per sync.
    /// </summary>
    public Func<DateTimeOffset> UtcNow { get; init; } = () => DateTimeOffset.UtcNow;
}
