using System.Net;
using System.Net.Sockets;
using LicenseServer;
using Vallarix.LMS.WebService.Models.Licenses.Assign;
using Vallarix.LMS.WebService.Models.Licenses.Available;
using Vallarix.LMS.WebService.Models.Licenses.Unassign;
using Vallarix.LMS.WebService.Models.Licenses.Update;

namespace Vallarix.LMS.WebService.Client.Tests;

public class ClmsClientTests
{
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static void AssertRefused<T>(EndpointResult<T> result) where T : class
    {
        Assert.Null(result.Response);
        Assert.Equal(HttpStatusCode.Unauthorized, result.StatusCode);
        Assert.Equal(LicenseServerStandIn.RefusalMessage, result.ErrorMessage);
    }

    [Fact]
    public async Task SignInIsRefusedWithTheServerMessage()
    {
        using var server = new LicenseServerStandIn(FreePort());
        var client = new ClmsClient(server.BaseUrl.ToString());

        Assert.True(await client.IsServiceOnline());
        AssertRefused(await client.Login("user@example.com", "secret"));
    }

    [Fact]
    public async Task RefreshAndLicenceCallsAreRefusedTheSameWay()
    {
        using var server = new LicenseServerStandIn(FreePort());
        var client = new ClmsClient(server.BaseUrl.ToString());
        const string token = "not-a-token";
        const string node = "node";

        AssertRefused(await client.RefreshToken("refresh+token&x"));
        AssertRefused(await client.UpdateLicenses(new UpdateLicensesRequest
        {
            Vendor = "v", AppId = "a", AppVer = "1", ClientVer = "1", NodeId = node,
            Features = [new FeatureUpdateRequest { FeatureTag = "f", LicenseSignatureId = null }]
        }, token));
        AssertRefused(await client.AvailableLicenses(new AvailableLicensesRequest
        {
            Vendor = "v", AppId = "a", AppVer = "1", ClientVer = "1", NodeId = node, Features = ["f"]
        }, token));
        AssertRefused(await client.AssignLicense(new AssignLicenseRequest
        {
            Vendor = "v", AppId = "a", AppVer = "1", ClientVer = "1", NodeId = node, LicenseId = "l"
        }, token));
        AssertRefused(await client.UnassignLicense(new UnassignLicenseRequest
        {
            Vendor = "v", AppId = "a", AppVer = "1", ClientVer = "1", NodeId = node, LicenseId = "l"
        }, token));
    }

    [Fact]
    public async Task UnreachableServerGivesConnectionError()
    {
        // Nothing listens on the freed port, so the connection fails and the client reports
        // "Connection error" with a null status code.
        var client = new ClmsClient($"http://127.0.0.1:{FreePort()}/");

        var result = await client.Login("user@example.com", "secret");

        Assert.Null(result.Response);
        Assert.Null(result.StatusCode);
        Assert.Equal("Connection error", result.ErrorMessage);
    }

    [Fact]
    public async Task UnreachableServerIsNotOnline()
    {
        var client = new ClmsClient($"http://127.0.0.1:{FreePort()}/");

        Assert.False(await client.IsServiceOnline());
    }
}
