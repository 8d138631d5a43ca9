namespace PelteRa.Intelligence.Sources.Http;

/// <summary>
/// Performs one HTTP request on behalf of a source adapter.
/// </summary>
/// <remarks>
/// The adapter states what it wants and the host chooses how to send it.
/// </remarks>
public interface IHttpTransport
{
    /// <summary>Sends one request and returns its result.</summary>
    Task<HttpFetchResult> SendAsync(HttpFetchRequest request, CancellationToken ct);
}
