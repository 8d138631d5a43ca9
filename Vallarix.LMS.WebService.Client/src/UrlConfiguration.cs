/*
 * Holds a parsed root URL and builds each endpoint URL from it again on every property read, using
 * relative Uri resolution.
 */
using Util = Utilities.DotNet.ParserUtilities;

namespace Vallarix.LMS.WebService.Client;

internal class UrlConfiguration
{
    public Uri RootUrl { get; }

    public Uri LoginUrl => new(RootUrl, "Account");

    public Uri RefreshTokenUrl => new(RootUrl, "Account/RefreshToken");

    public Uri CheckLicensesUrl => new(RootUrl, "License");

    public Uri RegisterComputerUrl => new(RootUrl, "Computer/Register");
    
    public UrlConfiguration(string rootUrl)
    {
        RootUrl = Util.ParseUri(rootUrl);
    }
}
