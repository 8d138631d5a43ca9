/*
 * Deserialises sample response bodies the way the client reads them, with camelCase names, and
 * checks the resulting models. Enum fields are read from their numeric values, and fields absent
 * from the JSON take the values the models hold by themselves.
 */
using System.Text.Json;
using Vallarix.LMS.WebService.Models;
using Vallarix.LMS.WebService.Models.Account;
using Vallarix.LMS.WebService.Models.Licenses.Available;
using Vallarix.LMS.WebService.Models.Licenses.Update;

namespace Vallarix.LMS.WebService.Models.Tests;

// The client reads bodies with ReadFromJsonAsync, that is with the web defaults (camelCase).
public class ResponseJsonTests
{
    /// <summary>
    /// Deserialize returns null only for the JSON literal null, and every sample here is an object.
    /// </summary>
    private static T Read<T>(string json) => JsonSerializer.Deserialize<T>(json, JsonSerializerOptions.Web)!;

    [Fact]
    public void LoginResponseReadsTokens()
    {
        var r = Read<LoginResponse>("""{"accessToken":"a","expiresIn":3600,"refreshToken":"r","tokenType":"Bearer"}""");
        Assert.Equal(("a", 3600, "r", "Bearer"), (r.AccessToken, r.ExpiresIn, r.RefreshToken, r.TokenType));
    }

    [Fact]
    public void AvailableLicensesResponseReadsLicensesAndErrors()
    {
        var ok = Read<AvailableLicensesResponse>("""
            {"responseType":1,"licenses":[{"featureTag":"F","licenseTag":"L","expirationDate":null,"remainingActivations":2,"consumesActivation":true}]}
            """);
        var l = Assert.Single(ok.Licenses!);
        Assert.Equal((ECommonResponseType.Success, "F", "L", 2, true), (ok.ResponseType, l.FeatureTag, l.LicenseTag, l.RemainingActivations, l.ConsumesActivation));

        // responseType is absent here, yet it reads as Error, the value the model holds when the
        // field is missing.
        var error = Read<AvailableLicensesResponse>("""{"errorMessage":"no such node"}""");
        Assert.Equal((ECommonResponseType.Error, "no such node"), (error.ResponseType, error.ErrorMessage));
        Assert.Null(error.Licenses);
    }

    [Fact]
    public void UpdateLicensesResponseReadsFeatureStates()
    {
        // responseType 3 maps to LicenseChanges, and states 1 and 2 map to ActiveNewLicense and
        // NotActive. G has no licenseText, so its value stays null.
        var r = Read<UpdateLicensesResponse>("""
            {"responseType":3,"features":[{"featureTag":"F","state":1,"licenseText":"<License/>"},{"featureTag":"G","state":2}]}
            """);
        Assert.Equal(EUpdateLicensesResponseType.LicenseChanges, r.ResponseType);
        Assert.Equal(new[] { ("F", EFeatureState.ActiveNewLicense, "<License/>"), ("G", EFeatureState.NotActive, (string?)null) },
                     r.Features!.Select(f => (f.FeatureTag, f.State, f.LicenseText)));
    }
}
