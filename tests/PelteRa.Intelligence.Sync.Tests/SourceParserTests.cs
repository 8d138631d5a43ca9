/*
 * Checks edge cases in the OSV, CSAF, NVD and vendor-feed parsers. Each parser is fed raw UTF-8
 * bytes, a source id and a fixed current time, and returns candidate findings. The cases cover
 * several intervals in one OSV range and CSAF exploit text that denies exploitation. They also
 * cover NVD CPE matches marked not vulnerable, RSS whose content contains feed-like markup, and a
 * JSON feed behind a byte order mark.
 */
using System.Text;
using PelteRa.Intelligence.Core.Model;
using PelteRa.Intelligence.Sources.Adapters;
using PelteRa.Intelligence.Sources.Adapters.Csaf;
using PelteRa.Intelligence.Sources.Adapters.Nvd;
using PelteRa.Intelligence.Sources.Adapters.Osv;
using PelteRa.Intelligence.Sources.Adapters.Vendor;

namespace PelteRa.Intelligence.Sync.Tests;

public class SourceParserTests
{
    /// <summary>
    /// One fixed instant, passed to each parser as the current time.
    /// </summary>
    private static readonly DateTimeOffset s_now = new(2024, 3, 1, 0, 0, 0, TimeSpan.Zero);

    [Fact]
    public void OsvKeepsEveryAffectedIntervalOfARange()
    {
        // One SEMVER range holds two introduced-fixed pairs. The parser must produce one affected
        // range for each pair, not only the first or the last.
        const string osv = """
            {"id":"GHSA-aaaa-bbbb-cccc","aliases":["CVE-2024-0009"],"affected":[{"package":{"ecosystem":"npm","name":"lib"},
             "ranges":[{"type":"SEMVER","events":[{"introduced":"1.0.0"},{"fixed":"1.2.0"},{"introduced":"2.0.0"},{"fixed":"2.1.0"}]}]}]}
            """;

        CanonicalFinding f = Assert.Single(OsvParser.Parse(Encoding.UTF8.GetBytes(osv), "osv", s_now).Items).Candidate;

        Assert.Equal(new[] { ("1.0.0", "1.2.0"), ("2.0.0", "2.1.0") }, f.AffectedRanges.Select(r => (r.Introduced, r.Fixed)));
    }

    [Theory]
    [InlineData("Not known to be exploited.")]
    [InlineData("Publicly Disclosed:No;Exploited:No;Latest Software Release:Exploitation Less Likely")]
    public void CsafExploitStatusThatDeniesExploitationIsNotActive(string details)
    {
        // The triple-dollar raw string lets single and double braces stand as JSON text, while the
        // triple-braced hole inserts the theory's details string.
        string csaf = $$$"""
            {"document":{"category":"csaf_security_advisory","publisher":{"name":"Acme"}},
             "vulnerabilities":[{"cve":"CVE-2024-0010","threats":[{"category":"exploit_status","details":"{{{details}}}"}]}]}
            """;

        CanonicalFinding f = Assert.Single(CsafParser.Parse(Encoding.UTF8.GetBytes(csaf), "csaf", s_now).AdvisoryItems).Candidate;

        Assert.Equal(ExploitState.None, f.ExploitState);
    }

    [Fact]
    public void NvdPlatformMatchesMarkedNotVulnerableAreNotAffected()
    {
        // The AND configuration pairs a vulnerable application CPE with an operating-system CPE
        // marked not vulnerable. Only the application CPE is expected, with its
        // versionEndExcluding bound as the fixed version.
        const string nvd = """
            {"vulnerabilities":[{"cve":{"id":"CVE-2024-0012","configurations":[{"operator":"AND","nodes":[
             {"cpeMatch":[{"vulnerable":true,"criteria":"cpe:2.3:a:acme:app:*:*:*:*:*:*:*:*","versionEndExcluding":"2.0"}]},
             {"cpeMatch":[{"vulnerable":false,"criteria":"cpe:2.3:o:acme:os:5.1:*:*:*:*:*:*:*"}]}]}]}}]}
            """;

        CanonicalFinding f = Assert.Single(NvdResponseParser.Parse(Encoding.UTF8.GetBytes(nvd), "nvd", s_now).Items).Candidate;

        Assert.Equal("cpe:2.3:a:acme:app:*:*:*:*:*:*:*:*", Assert.Single(f.Cpe));
        Assert.Equal("2.0", Assert.Single(f.AffectedRanges).Fixed);
    }

    [Fact]
    public void VendorRssWhoseContentMentionsAFeedElementIsStillReadAsRss()
    {
        // The description holds a feed element inside CDATA, and that element must not change how
        // the document is classified. The guid becomes the external id, and the CVE found in the
        // title becomes the primary identifier.
        const string rss = """
            <rss version="2.0"><channel><title>Acme</title>
             <item><title>CVE-2024-0011 in router</title><guid>acme-1</guid><description><![CDATA[Set <feed url="x"/> off.]]></description></item>
            </channel></rss>
            """;

        SyncItem item = Assert.Single(VendorFeedParser.Parse(Encoding.UTF8.GetBytes(rss), "vendor", s_now).Items);

        Assert.Equal(("acme-1", "CVE-2024-0011"), (item.ExternalId, item.Candidate.PrimaryIdentifier));
    }

    [Fact]
    public void VendorJsonFeedWithAByteOrderMarkIsRead()
    {
        // The UTF-8 preamble is prepended to a JSON array, and the item's id field must still come
        // through as its external id.
        byte[] body = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes("""[{"id":"acme-2","title":"Router advisory"}]""")).ToArray();

        Assert.Equal("acme-2", Assert.Single(VendorFeedParser.Parse(body, "vendor", s_now).Items).ExternalId);
    }
}
