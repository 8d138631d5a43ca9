/*
 * Maps each license operation to its own path under the base URL and posts the request as JSON,
 * with the access token as a Bearer header.
 */
using Vallarix.LMS.WebService.Client.Helpers;
using Vallarix.LMS.WebService.Models.Licenses.Assign;
using Vallarix.LMS.WebService.Models.Licenses.Available;
using Vallarix.LMS.WebService.Models.Licenses.Unassign;
using Vallarix.LMS.WebService.Models.Licenses.Update;

namespace Vallarix.LMS.WebService.Client.Endpoints;

internal static class LicenseEndpoints
{
    /// <summary>
    /// Returns the helper's task without awaiting it. Failures arrive as an EndpointResult with an
    /// error message rather than as an exception.
    /// </summary>
    public static Task<EndpointResult<UpdateLicensesResponse>> UpdateLicenses(
        this Uri baseUrl,
        UpdateLicensesRequest request,
        string accessToken
    )
    {
        var endpointUrl = new Uri(baseUrl, "License/Update");
        // A null token sends the request without an Authorization header.
        return endpointUrl.HttpPost<UpdateLicensesRequest, UpdateLicensesResponse>(request, accessToken);
    }

    /// <summary>
    /// Follows the same pattern as UpdateLicenses. Only the path and the request and response types
    /// change, as they do for AssignLicense and UnassignLicense.
    /// </summary>
    public static Task<EndpointResult<AvailableLicensesResponse>> AvailableLicenses(
        this Uri baseUrl,
        AvailableLicensesRequest request,
        string accessToken
    )
    {
        var endpointUrl = new Uri(baseUrl, "License/Available");
        return endpointUrl.HttpPost<AvailableLicensesRequest, AvailableLicensesResponse>(request, accessToken);
    }

    public static Task<EndpointResult<AssignLicenseResponse>> AssignLicense(
        this Uri baseUrl,
        AssignLicenseRequest request,
        string accessToken
    )
    {
        var endpointUrl = new Uri(baseUrl, "License/Assign");
        return endpointUrl.HttpPost<AssignLicenseRequest, AssignLicenseResponse>(request, accessToken);
    }

    public static Task<EndpointResult<UnassignLicenseResponse>> UnassignLicense(
        this Uri baseUrl,
        UnassignLicenseRequest request,
        string accessToken
    )
    {
        var endpointUrl = new Uri(baseUrl, "License/Unassign");
        return endpointUrl.HttpPost<UnassignLicenseRequest, UnassignLicenseResponse>(request, accessToken);
    }
}
