using System.Text.Json;
using PelteRa.Intelligence.Core.Model;
using PelteRa.Intelligence.Sources.Http;

namespace PelteRa.Intelligence.Sources.Adapters.Csaf;

/// <summary>Parsed-CSAF-document intermediate form.</summary>
/// <param name="Profile">Profile identifier, e.g. "csaf_vex" for VEX documents.</param>
/// <param name="Publisher">Publisher category from the document header.</param>
/// <param name="AdvisoryItems">Advisory-kind items for the SyncPipeline.</param>
/// <param name="VexAssertions">VEX assertion records for the VEX table.</param>
/// <param name="MaxModified">Latest item modification in the document, if present.</param>
public sealed record CsafDocument(
    string Profile,
    string Publisher,
    IReadOnlyList<SyncItem> AdvisoryItems,
    IReadOnlyList<VexAssertion> VexAssertions,
    DateTimeOffset? MaxModified);

/// <summary>
/// Normalized product entry from product_tree.full_product_names.
/// </summary>
/// <param name="ProductId">CSAF product_id key.</param>
/// <param name="Name">Human-readable product name, if present.</param>
/// <param name="Cpe">CPE string from the identification_helper block, if present.</param>
/// <param name="Purl">PURL string from the identification_helper block, if present.</param>
/// <param name="Version">Reported version string, if present.</param>
internal sealed record CsafProduct(
    string ProductId,
    string? Name,
    string? Cpe,
    string? Purl,
    string? Version);

/// <summary>
/// Fetches CSAF 2.0 JSON advisory documents from the configured distribution endpoint.
/// Handles both individual documents and JSON arrays of documents.
/// Advisory-kind; trust tier: vendor.
/// </summary>
public sealed class CsafAdvisoryAdapter : ISourceAdapter
{
    /// <summary>Canonical adapter source identifier.</summary>
    public const string Id = "csaf";

    private readonly IHttpTransport m_http;
    private readonly CsafOptions m_options;

    /// <inheritdoc/>
    public SourceDescriptor Descriptor { get; } = new(
        SourceId: Id,
        DisplayName: "CSAF Advisories",
        DefaultFindingType: FindingType.Csaf,
        Trust: TrustTier.T2,
        AdapterVersion: "csaf/1");

    /// <summary>Initializes a new CSAF advisory adapter.</summary>
    public CsafAdvisoryAdapter(IHttpTransport http, CsafOptions? options = null)
    {
        m_http = http;
        m_options = options ?? new CsafOptions();
    }

    /// <inheritdoc/>
    public async Task<SyncResult> SyncAsync(
        SyncCursor cursor,
        IRawSink sink,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        // A single timestamp is read once and shared by every document parsed in this run.
        DateTimeOffset now = m_options.UtcNow();
        HttpFetchRequest request = new HttpFetchRequest(m_options.Url)
            .With("If-None-Match", cursor.ETag)
            .With("If-Modified-Since", cursor.LastModified);

        HttpFetchResult resp = await m_http.SendAsync(request, ct).ConfigureAwait(false);

        if (resp.IsNotModified)
        {
            // A 304 keeps the stored ETag, Last-Modified and high-water mark and only clears the
            // retry count.
            return new SyncResult { NotModified = true, Next = cursor with { RetryCount = 0 } };
        }

        // 403 is handled as a rate limit like 429, so a forbidden response leads to back-off
        // rather than a hard failure.
        if (resp.StatusCode is 403 or 429)
        {
            throw new RateLimitException(
                RateLimitException.ParseRetryAfter(resp.RetryAfter, m_options.RateLimitFallback),
                "CSAF rate limited");
        }

        if (!resp.IsSuccess || resp.Body is null)
        {
            throw new InvalidOperationException($"CSAF returned HTTP {resp.StatusCode}.");
        }

        int added = 0, modified = 0;
        DateTimeOffset? maxMod = null;

        foreach (byte[] doc in SplitDocuments(resp.Body))
        {
            CsafDocument parsed = CsafParser.Parse(doc, Id, now);

            // Keeps the latest MaxModified across all documents in the body; documents without one
            // do not lower it.
            if (parsed.MaxModified is { } mod && (maxMod is null || mod > maxMod.Value))
            {
                maxMod = mod;
            }

            foreach (SyncItem item in parsed.AdvisoryItems)
            {
                SinkWriteResult result = await sink.WriteAsync(Id, item, ct).ConfigureAwait(false);
                // Any write that does not create a record counts as modified, including a write of
                // unchanged content.
                if (result.Created)
                {
                    added++;
                }
                else
                {
                    modified++;
                }
            }
        }

        // Round-trip "O" format, e.g. 2024-05-01T12:00:00.0000000+00:00. When no document reports
        // a modification time, the previous high-water mark is kept rather than cleared.
        string? highWater = maxMod?.ToString("O") ?? cursor.HighWaterMark;

        SyncCursor next = cursor with
        {
            HighWaterMark = highWater,
            ETag = resp.ETag ?? cursor.ETag,
            LastModified = resp.LastModified ?? cursor.LastModified,
            RetryCount = 0,
        };

        progress?.Report($"CSAF: {added} new, {modified} updated advisory items");
        return new SyncResult { Added = added, Modified = modified, Next = next };
    }

    /// <summary>
    /// Yields each element of a top-level JSON array as its own UTF-8 document, or the whole body
    /// once when the root is not an array; an empty array yields nothing. Because this is an
    /// iterator, the parse and the disposal of the JsonDocument happen lazily, when the caller
    /// enumerates.
    /// </summary>
    private static IEnumerable<byte[]> SplitDocuments(byte[] body)
    {
        using JsonDocument doc = JsonDocument.Parse(body);
        JsonElement root = doc.RootElement;

        if (root.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement el in root.EnumerateArray())
            {
                // GetRawText returns a slice of the array, so each element is re-encoded to stand
                // alone for the parser.
                yield return System.Text.Encoding.UTF8.GetBytes(el.GetRawText());
            }
        }
        else
        {
            yield return body;
        }
    }
}
