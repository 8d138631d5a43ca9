using FindingType = PelteRa.Intelligence.Core.Model.FindingType;
using TrustTier = PelteRa.Intelligence.Core.Model.TrustTier;

namespace PelteRa.Intelligence.Sources.Adapters.GitHub;

/// <summary>
/// Configuration for <see cref="GitHubAdvisoryAdapter"/>.
/// </summary>
/// <remarks>
/// <para>The token is optional but strongly recommended: unauthenticated requests share a 60/hr budget,
/// which the initial backfill (~20k advisories ≈ 200 pages) would exhaust almost immediately.
/// Authenticated requests get 5,000/hr per user.</para>
/// <para>No ecosystem filter is applied, deliberately: the endpoint orders by <c>updated</c> ascending and
/// the watermark is per-source, so a filtered watermark would skip records whose timestamps interleave.</para>
/// </remarks>
public sealed class GitHubOptions
{
    public string BaseUrl { get; init; } = "https://api.github.com/advisories";
    public string? Token { get; init; }
    public int PerPage { get; init; } = 100;
    public TimeSpan RateLimitFallback { get; init; } = TimeSpan.FromSeconds(60);
    public Func<DateTimeOffset> UtcNow { get; init; } = static () => DateTimeOffset.UtcNow;
}

/// <summary>
/// GitHub Advisory Database (GHSA) datasource.
/// </summary>
public sealed class GitHubAdvisoryAdapter : ISourceAdapter
{
    public const string Id = "github";

    private readonly Http.IHttpTransport m_http;
    private readonly GitHubOptions m_options;

    public GitHubAdvisoryAdapter(Http.IHttpTransport http, GitHubOptions? options = null)
    {
        m_http = http;
        m_options = options ?? new GitHubOptions();
    }

    public SourceDescriptor Descriptor { get; } = new(
        Id, "GitHub Advisory Database", FindingType.Ghsa,
        TrustTier.T1, AdapterVersion: "github/1");

    public async Task<SyncResult> SyncAsync(SyncCursor cursor, IRawSink sink,
                                             IProgress<string>? progress, CancellationToken ct)
    {
        var now = m_options.UtcNow();

        // Ascending updated order lets the newest updated_at on a page serve as a resume point.
        string url = $"{m_options.BaseUrl}{(m_options.BaseUrl.Contains('?') ? "&" : "?")}per_page={m_options.PerPage}&sort=updated&direction=asc";

        if (!string.IsNullOrEmpty(cursor.HighWaterMark))
        {
            // The filter is strictly greater-than, so a record whose updated_at equals the
            // watermark is not fetched again.
            url += "&updated=" + Uri.EscapeDataString(">" + cursor.HighWaterMark);
        }

        var request = new Http.HttpFetchRequest(url)
            .With("Accept", "application/vnd.github+json")
            .With("X-GitHub-Api-Version", "2022-11-28")
            .With("User-Agent", "PelteRa-Intelligence")
            .With("Authorization", string.IsNullOrEmpty(m_options.Token) ? null : "Bearer " + m_options.Token)
            .With("If-None-Match", cursor.ETag);

        Http.HttpFetchResult resp = await m_http.SendAsync(request, ct).ConfigureAwait(false);

        if (resp.IsNotModified)
        {
            // Nothing changed, so the cursor stays put apart from resetting the retry count.
            return new SyncResult { NotModified = true, Next = cursor with { RetryCount = 0 } };
        }

        if (resp.StatusCode is 403 or 429)
        {
            // 403 = primary limit exhausted; 429 = secondary (abuse) limit. Both: back off, do not crash.
            throw new Http.RateLimitException(
                Http.RateLimitException.ParseRetryAfter(resp.RetryAfter, m_options.RateLimitFallback),
                "GitHub rate limited");
        }

        if (!resp.IsSuccess || resp.Body == null)
        {
            throw new InvalidOperationException($"GitHub returned HTTP {resp.StatusCode}.");
        }

        GhsaBatch batch = GhsaParser.Parse(resp.Body, Id, now);

        int added = 0, modified = 0;
        // Any write that does not create an item is counted as modified, even if the stored
        // content is identical.
        foreach (SyncItem item in batch.Items)
        {
            if ((await sink.WriteAsync(Id, item, ct).ConfigureAwait(false)).Created)
            {
                added++;
            }
            else
            {
                modified++;
            }
        }

        // Advance to max(updated_at) of the batch; keep the old watermark when nothing carried a timestamp.
        // A full page may stop inside the group sharing that max, so it advances only to the newest
        // earlier updated_at on the page and the group is fetched again with the rest of it.
        DateTimeOffset? resumeAt = batch.Items.Count + batch.DeadLetters.Count >= m_options.PerPage
            ? batch.Items.Max(i => i.SourceModified < batch.MaxModified ? i.SourceModified : null) : null;
        string? highWaterMark = (resumeAt ?? batch.MaxModified)?.ToString("O") ?? cursor.HighWaterMark;

        var newCursor = cursor with
        {
            HighWaterMark = highWaterMark,
            ETag = resp.ETag ?? cursor.ETag,
            RetryCount = 0
        };

        progress?.Report($"GitHub: {batch.Items.Count} advisories ({added} new, {modified} updated)");

        return new SyncResult
        {
            Added = added,
            Modified = modified,
            Unparseable = batch.DeadLetters.Count,
            DeadLetters = batch.DeadLetters,
            Next = newCursor
        };
    }
}
