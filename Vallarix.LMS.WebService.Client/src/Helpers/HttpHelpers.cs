/*
 * Turns the error kind carried by a failed HttpRequestException into a short English message for
 * EndpointResult.ErrorMessage.
 */
using System.Net.Http;

namespace Vallarix.LMS.WebService.Client.Helpers;

internal static class HttpHelpers
{
    /// <summary>
    /// HttpRequestError.Unknown, and any value not matched by an arm, returns "Unknown error".
    /// </summary>
    public static string HttpRequestErrorToString(HttpRequestError error) => error switch
    {
        HttpRequestError.NameResolutionError => "Server name could not be resolved",
        HttpRequestError.ConnectionError => "Connection error",
        HttpRequestError.SecureConnectionError => "Secure connection error",
        HttpRequestError.HttpProtocolError => "HTTP protocol error",
        HttpRequestError.ExtendedConnectNotSupported => "Extended CONNECT not supported",
        HttpRequestError.VersionNegotiationError => "HTTP version negotiation error",
        HttpRequestError.UserAuthenticationError => "User authentication error",
        HttpRequestError.ProxyTunnelError => "Connection to the proxy tunnel failed",
        HttpRequestError.InvalidResponse => "Invalid or malformed response received",
        HttpRequestError.ResponseEnded => "Response ended prematurely",
        HttpRequestError.ConfigurationLimitExceeded => "Response exceeded a limit",
        _ => "Unknown error"
    };
}
