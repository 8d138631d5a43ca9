/*
 * Performs GET requests over HttpClient, copying request headers in and flattening response and
 * content headers into one case-insensitive map. Any status code comes back as a result rather
 * than an exception, and a 304 result has a null body.
 */
using System.Net;
using System.Net.Http;

namespace PelteRa.Intelligence.Sources.Http;

public sealed class HttpClientTransport : IHttpTransport
{
    private readonly HttpClient m_client;

    public HttpClientTransport(HttpClient? client = null)
    {
        // Without a supplied client, every instance shares one static client with a ten-minute
        // timeout.
        m_client = client ?? s_shared;
    }

    public async Task<HttpFetchResult> SendAsync(HttpFetchRequest request, CancellationToken ct)
    {
        using HttpRequestMessage msg = new HttpRequestMessage(HttpMethod.Get, request.Url);
        foreach (KeyValuePair<string, string> kv in request.Headers)
        {
            // Headers skip validation, so values the typed header parsers would reject are still
            // sent.
            msg.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
        }

        using HttpResponseMessage resp = await m_client
            .SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);

        Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, IEnumerable<string>> h in resp.Headers)
        {
            headers[h.Key] = string.Join(", ", h.Value);
        }
        // Content headers are copied last, so on a repeated name the content value wins; multiple
        // values are joined, e.g. a and b become "a, b".
        foreach (KeyValuePair<string, IEnumerable<string>> h in resp.Content.Headers)
        {
            headers[h.Key] = string.Join(", ", h.Value);
        }

        // The body is read in full here, while the response is still open, because the
        // headers-read option returns before the content is buffered.
        byte[]? body = resp.StatusCode == HttpStatusCode.NotModified
            ? null
            : await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);

        return new HttpFetchResult((int)resp.StatusCode, body, headers);
    }

    private static readonly HttpClient s_shared = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
}
