using System.Net;

namespace Vallarix.LMS.WebService.Client;

/// <summary>
/// Wrapper for the API endpoint responses.
/// </summary>
public class EndpointResult<T> where T : class
{
    /// <summary>
    /// Null whenever the call failed; check this before using the response.
    /// </summary>
    public required T? Response { get; init; }

    /// <summary>
    /// Null when no HTTP status applies: network failures, exceptions, or a token type rejected by
    /// the client.
    /// </summary>
    public required HttpStatusCode? StatusCode { get; init; }

    /// <summary>
    /// Set on every failure path and null on success.
    /// </summary>
    public string? ErrorMessage { get; init; }
}
