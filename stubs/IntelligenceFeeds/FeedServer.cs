// Stand-in for the CISA KEV, FIRST EPSS and NVD CVE 2.0 feeds: an HTTP server on 127.0.0.1 that
// answers each path with the replies the test gives it, in order, repeating the last one.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace IntelligenceFeeds;

public sealed class FeedServer : IDisposable
{
    private readonly HttpListener m_listener = new HttpListener();
    private readonly ConcurrentDictionary<string, List<(int Status, byte[] Body, string? RetryAfter)>> m_replies = new();
    private readonly ConcurrentDictionary<string, int> m_hits = new();

    public FeedServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        m_listener.Prefixes.Add(BaseUrl + "/");
        m_listener.Start();
        _ = Task.Run(Loop);
    }

    public string BaseUrl { get; }

    public int Hits(string path) => m_hits.GetValueOrDefault(path);

    public void Serve(string path, byte[] body, int status = 200, string? retryAfter = null)
    {
        m_replies.GetOrAdd(path, _ => new()).Add((status, body, retryAfter));
    }

    private async Task Loop()
    {
        while (m_listener.IsListening)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = await m_listener.GetContextAsync();
            }
            catch (Exception) when (!m_listener.IsListening)
            {
                return;
            }

            // Replies are picked by path alone. The method and query string are ignored, so
            // requests that differ only in query parameters share one reply list; the real feeds
            // answer according to the query.
            string path = ctx.Request.Url!.AbsolutePath;
            int hit = m_hits.AddOrUpdate(path, 1, (_, n) => n + 1);
            var (status, body, retryAfter) = m_replies.TryGetValue(path, out var list) ? list[Math.Min(hit, list.Count) - 1] : (404, Array.Empty<byte>(), null);
            ctx.Response.StatusCode = status;
            if (retryAfter is not null)
            {
                ctx.Response.AddHeader("Retry-After", retryAfter);
            }
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        }
    }

    public void Dispose() => m_listener.Close();
}
