using Vallarix.LMS.WebService.Client.Endpoints;
using Vallarix.LMS.WebService.Models.Account;
using Vallarix.LMS.WebService.Models.Computer;
using Vallarix.LMS.WebService.Models.Licenses.Assign;
using Vallarix.LMS.WebService.Models.Licenses.Available;
using Vallarix.LMS.WebService.Models.Licenses.Unassign;
using Vallarix.LMS.WebService.Models.Licenses.Update;
using Util = Utilities.DotNet.ParserUtilities;

namespace Vallarix.LMS.WebService.Client;

/// <summary>
/// Client for uploader to interact with CLMS API.
/// </summary>
public class ClmsClient(string serverUrl)
{
    /// <summary>
    /// All endpoint URLs are resolved relative to this base with new Uri(base, relative), so a base
    /// path without a trailing slash has its last segment replaced rather than extended.
    /// </summary>
    private readonly Uri m_baseUrl = Util.ParseUri(serverUrl);

    /// <summary>
    /// Performs an API login.
    /// </summary>
    /// <param name="username">The login username.</param>
    /// <param name="password">The login password.</param>
    /// <returns>The login response.</returns>
    public Task<EndpointResult<LoginResponse>> Login(string username, string password) =>
        m_baseUrl.Login(new LoginRequest { Username = username, Password = password });

    /// <summary>
    /// Obtains a new access token using a refresh token.
    /// </summary>
    /// <param name="refreshToken">The refresh token.</param>
    /// <returns>The response with the new access token.</returns>
    public Task<EndpointResult<LoginResponse>> RefreshToken(string refreshToken) => m_baseUrl.RefreshToken(refreshToken);

    /// <summary>
    /// Sends the update licenses request and returns the number of licences updated.
    /// </summary>
    /// <param name="request">The request to upload.</param>
    /// <param name="accessToken">The access token.</param>
    /// <returns>The endpoint response.</returns>
    public Task<EndpointResult<UpdateLicensesResponse>> UpdateLicenses(
        UpdateLicensesRequest request,
        string accessToken
    ) => m_baseUrl.UpdateLicenses(request, accessToken);

    /// <summary>
    /// Sends the available licenses request that returns the number of unassigned licences.
    /// </summary>
    /// <param name="request">The request to obtain the number of unassigned licences.</param>
    /// <param name="accessToken">The access token.</param>
    /// <returns>The endpoint response.</returns>
    public Task<EndpointResult<AvailableLicensesResponse>> AvailableLicenses(
        AvailableLicensesRequest request,
        string accessToken
    ) => m_baseUrl.AvailableLicenses(request, accessToken);

    /// <summary>
    /// Sends a request to assign a license.
    /// </summary>
    /// <param name="request">The request to assign a license.</param>
    /// <param name="accessToken">The access token.</param>
    /// <returns>The endpoint response.</returns>
    public Task<EndpointResult<AssignLicenseResponse>> AssignLicense(AssignLicenseRequest request, string accessToken) =>
        m_baseUrl.AssignLicense(request, accessToken);

    /// <summary>
    /// Sends a request to unassign a license.
    /// </summary>
    /// <param name="request">The request to unassign a license.</param>
    /// <param name="accessToken">The access token.</param>
    /// <returns>The endpoint response.</returns>
    public Task<EndpointResult<UnassignLicenseResponse>> UnassignLicense(
        UnassignLicenseRequest request,
        string accessToken
    ) => m_baseUrl.UnassignLicense(request, accessToken);

    /// <summary>
    /// Posts the computer registration request with the access token and returns the wrapped
    /// result; failures come back in the result rather than as exceptions.
    /// </summary>
    public Task<EndpointResult<RegisterComputerResponse>> RegisterComputer(
        RegisterComputerRequest request,
        string accessToken
        ) => m_baseUrl.RegisterComputer(request, accessToken);
    
    /// <summary>
    /// Simple request to ping the server to see if it is available.
    /// </summary>
    public async Task<bool> IsServiceOnline()
    {
        // A fresh client is created and disposed per call, so no connection is reused between
        // health checks.
        using var client = new HttpClient();

        // Resolved against the base URL, so the health path sits beside the other endpoint paths.
        var healthUrl = new Uri(m_baseUrl, "healthz");
        // A connection failure or timeout returns false rather than throwing.
        try
        {
            using var result = await client.GetAsync(healthUrl);

            // Only a 2xx status counts as online; any other status returns false.
            return result.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (TaskCanceledException)
        {
            return false;
        }
    }
}
