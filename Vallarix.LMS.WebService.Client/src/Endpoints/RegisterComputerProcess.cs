/*
 * Posts a computer registration request as JSON to Computer/Register with the access token as a
 * Bearer header, and returns the helper's result unchanged.
 */
using Vallarix.LMS.WebService.Client.Helpers;
using Vallarix.LMS.WebService.Models.Computer;

namespace Vallarix.LMS.WebService.Client.Endpoints;

internal static class RegisterComputerProcess
{
    public static Task<EndpointResult<RegisterComputerResponse>> RegisterComputer(
        this Uri baseUrl,
        RegisterComputerRequest request,
        string accessToken
    )
    {
        var endpointUrl = new Uri(baseUrl, "Computer/Register");
        return endpointUrl.HttpPost<RegisterComputerRequest, RegisterComputerResponse>(request, accessToken);
    }
}
