/*
 * Checks that a deep link the program builds parses back equal to the original, even wrapped in
 * double quotes, and that TryParse refuses null, a link of another scheme, a malformed document
 * id, an unknown kind and an item part with no id, leaving the result null.
 */
using PelteRa.Models.Common.Navigation;

namespace PelteRa.Models.Tests;

public class PelteRaDeepLinkTests
{
    /// <summary>
    /// A fixed well-formed GUID, so each refused case fails only on the part it changes.
    /// </summary>
    private const string DOC = "0f8fad5b-d9cb-469f-a165-70867728950e";

    // A link the program builds parses back to the same document, item and project.
    [Fact]
    public void OwnLinkParsesBackWithProjectHint()
    {
        var link = new PelteRaDeepLink(Guid.NewGuid(), Guid.NewGuid(), "My Proj");

        Assert.True(PelteRaDeepLink.TryParse("\"" + link.ToUri() + "\"", out PelteRaDeepLink? parsed));
        Assert.Equal(link, parsed);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("https://example.org/#document/" + DOC)]
    [InlineData("peltera://document/not-a-guid")]
    [InlineData("peltera://folder/" + DOC)]
    [InlineData("peltera://document/" + DOC + "/item")]
    public void ForeignOrMalformedLinksAreRefused(string? uri)
    {
        Assert.False(PelteRaDeepLink.TryParse(uri, out PelteRaDeepLink? parsed));
        Assert.Null(parsed);
    }
}
