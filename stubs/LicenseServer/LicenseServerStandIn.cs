// Stand-in for the Vallarix licence server (CLMS), which can't be had. It listens on 127.0.0.1 and
// refuses every call the licence client makes: it never issues a token, a seat or a licence, and no
// setting changes that. Only the health check answers, so the client sees a server that is online.
using System.Net;

namespace LicenseServer;

public sealed class LicenseServerStandIn : IDisposable
{
    public const string RefusalMessage = "Refused by the licence server stand-in";

    private readonly HttpListener m_listener = new();

    /// <summary>
    /// The address the user enters as the licence server, e.g. http://127.0.0.1:5080/.
    /// </summary>
    public Uri BaseUrl { get; }

    public LicenseServerStandIn(int port)
    {
        BaseUrl = new Uri($"http://127.0.0.1:{port}/");
        m_listener.Prefixes.Add(BaseUrl.ToString());
        m_listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (m_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await m_listener.GetContextAsync();
            }
            catch (Exception) when (!m_listener.IsListening)
            {
                return;
            }
            catch (HttpListenerException)
            {
                continue;
            }

            // Login, token refresh, computer registration and every licence call get the same answer.
            bool health = context.Request.Url?.AbsolutePath.EndsWith("/healthz", StringComparison.Ordinal) == true;
            context.Response.StatusCode = health ? (int)HttpStatusCode.OK : (int)HttpStatusCode.Unauthorized;
            context.Response.StatusDescription = health ? "OK" : RefusalMessage;
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        m_listener.Stop();
        m_listener.Close();
    }
}
