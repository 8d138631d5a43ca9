/*
 * Sends login and token-refresh calls through the shared HTTP helpers without an access token,
 * then turns any reply whose token type is not Bearer into a failure.
 */
using Vallarix.LMS.WebService.Client.Helpers;
using Vallarix.LMS.WebService.Models.Account;
using Util = Utilities.DotNet.ParserUtilities;

namespace Vallarix.LMS.WebService.Client.Endpoints;

internal static class AccountEndpoint
{
    /// <summary>
    /// Login endpoint.
    /// This returns the <see cref="LoginResponse"/> record.
    /// </summary>
    public static async Task<EndpointResult<LoginResponse>> Login(this Uri baseUrl, LoginRequest request)
    {
        var endpointUrl = new Uri(baseUrl, "Account/Login");
        var result = await endpointUrl.HttpPost<LoginRequest, LoginResponse>(request, null);
        // A wrong token type comes back with a null status code, so callers see it the same way as
        // a failure that never reached the server.
        if (result.Response != null && result.Response.TokenType != "Bearer")
        {
            return new EndpointResult<LoginResponse>
            {
                Response = null,
                StatusCode = null,
                ErrorMessage = "Invalid token type received from server."
            };
        }

        return result;
    }

    public static async Task<EndpointResult<LoginResponse>> RefreshToken(this Uri baseUrl, string refreshToken)
    {
        // The refresh token travels in the query string, escaped so characters such as + or &
        // cannot break the parameter.
        var endpointUrl = new Uri(baseUrl, $"Account/Refresh?token={Uri.EscapeDataString(refreshToken)}");
        var result = await endpointUrl.HttpGet<LoginResponse>(null);
        if (result.Response != null && result.Response.TokenType != "Bearer")
        {
            return new EndpointResult<LoginResponse>
            {
                Response = null,
                StatusCode = null,
                ErrorMessage = "Invalid token type received from server."
            };
        }

        return result;
    }
}
