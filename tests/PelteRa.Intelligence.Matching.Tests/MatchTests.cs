/*
 * Tests the matching of components against stored findings and the CRA report drafts built from
 * the matches. Store seeds an in-memory store with three findings: one reachable by purl range,
 * one by CPE range, and one by hardware part number or silicon stepping. MatchService.MatchProject
 * and MatchEngine.Match with a StoreFindingLookup run components against that store.
 * MatchScoring.Evaluate folds several ranges into one verdict, and CraReportBuilder turns
 * exploited matches into drafts with deadlines.
 */
using System.Text;
using PelteRa.Intelligence.Core.Model;
using PelteRa.Intelligence.Core.Storage;
using PelteRa.Intelligence.Core.Versioning;
using PelteRa.Intelligence.Matching;

namespace PelteRa.Intelligence.Matching.Tests;

public class MatchTests
{
    /// <summary>
    /// Each call builds a fresh store, so each test disposes its own copy and no state is shared
    /// between tests.
    /// </summary>
    private static CanonicalStore Store()
    {
        var store = CanonicalStore.OpenInMemory();
        // Only this finding is flagged KEV, which lets the CRA test expect a single draft.
        var purl = new CanonicalFinding { FindingId = "F-PURL", PrimaryIdentifier = "CVE-2024-0001", Kev = true, CvssWorst = 7.5 };
        purl.AffectedRanges.Add(new AffectedRange("purl", "pkg:npm/lodash", Introduced: "4.0.0", Fixed: "4.17.21", Scheme: "semver"));
        var cpe = new CanonicalFinding { FindingId = "F-CPE", PrimaryIdentifier = "CVE-2024-0002" };
        // LastAffected is inclusive, so version 3.0.7 matches and 3.0.8 does not.
        cpe.AffectedRanges.Add(new AffectedRange("cpe", "cpe:2.3:a:openssl:openssl", Introduced: "3.0.0", LastAffected: "3.0.7"));
        var part = new CanonicalFinding { FindingId = "F-PART", PrimaryIdentifier = "ERRATUM-1" };
        part.HardwareIds.Add("STM32F407");
        part.SiliconSteppings.Add("B0");
        foreach (var f in new[] { purl, cpe, part })
            store.UpsertFinding(f);
        return store;
    }

    [Fact]
    public void SbomComponentsMatchAffectedVersionsOnlyAndFlagTheUnclearOne()
    {
        // Three entries for one package. The first has a version inside the semver range, the
        // second equals the exclusive fixed version, and the third is not a version at all.
        const string sbom = """
            { "bomFormat": "CycloneDX", "specVersion": "1.5", "components": [
              { "bom-ref": "affected", "name": "lodash", "purl": "pkg:npm/lodash@4.17.20" },
              { "bom-ref": "fixed", "name": "lodash", "purl": "pkg:npm/lodash@4.17.21" },
              { "bom-ref": "unclear", "name": "lodash", "purl": "pkg:npm/lodash@latest" } ] }
            """;
        using CanonicalStore store = Store();

        IReadOnlyList<ProductMatchCandidate> found = new MatchService(store).MatchProject(CycloneDxParser.ParseSbom(Encoding.UTF8.GetBytes(sbom)));

        // The fixed component yields no candidate. The unparsable version is kept but flagged as
        // ambiguous rather than dropped, and the clear match carries confidence 0.9.
        Assert.Equal(new[] { "affected", "unclear" }, found.Select(c => c.ComponentId));
        Assert.All(found, c => Assert.Equal("F-PURL", c.FindingId));
        Assert.Equal((VersionCompare.InRange, false, 0.9), (found[0].VersionResult, found[0].Ambiguous, found[0].Confidence));
        Assert.Equal((VersionCompare.Unknown, true), (found[1].VersionResult, found[1].Ambiguous));
    }

    [Theory]
    [InlineData("cpe:2.3:a:openssl:openssl:3.0.7:*:*:*:*:*:*:*", "", "", "F-CPE")]   // last-affected is inclusive
    [InlineData("cpe:2.3:a:openssl:openssl:3.0.8:*:*:*:*:*:*:*", "", "", null)]
    [InlineData("", "stm32f407", "", "F-PART")]                                       // part number, case-insensitive
    [InlineData("", "", "B0", "F-PART")]                                              // silicon stepping
    public void CpeAndHardwareIdentifiersReachTheirFindings(string cpe, string part, string stepping, string? expected)
    {
        using CanonicalStore store = Store();
        // The version is the sixth colon-separated CPE field, for example 3.0.7 in the first case.
        // An empty CPE splits into one element, so the version falls back to empty.
        var component = new ComponentRef { ComponentId = "c", Cpe = cpe, PartNumber = part, SiliconStepping = stepping, Version = cpe.Split(':').ElementAtOrDefault(5) ?? "" };

        IReadOnlyList<ProductMatchCandidate> found = new MatchEngine().Match(component, new StoreFindingLookup(store));

        // SingleOrDefault throws if a component reaches more than one finding, so each case also
        // checks that at most one finding is matched.
        Assert.Equal(expected, found.SingleOrDefault()?.FindingId);
    }

    [Theory]
    [InlineData("1.5", VersionCompare.InRange, "1.0-2.0", "3.0-4.0")]    // one affected range is enough
    [InlineData("2.5", VersionCompare.Unknown, "1.0-2.0", "3.0-4.0")]    // fixed for one, not yet introduced for the other
    [InlineData("5.0", VersionCompare.Above, "1.0-2.0", "3.0-4.0")]
    [InlineData("0.5", VersionCompare.Below, "1.0-2.0", "3.0-4.0")]
    [InlineData("1.5", VersionCompare.Unknown, "1.0-x")]                  // a bound that does not parse
    [InlineData("", VersionCompare.Unknown, "1.0-2.0")]                   // no version to check
    public void SeveralRangesCombineIntoOneVerdict(string version, VersionCompare expected, params string[] ranges)
    {
        // Each range string is split at the hyphen into an introduced bound and a fixed bound
        // under the generic scheme. In the case 1.0-x, the fixed bound x does not parse.
        var parsed = ranges.Select(r => r.Split('-')).Select(p => VersionRange.IntroducedFixed(p[0], p[1], "generic")).ToList();
        // One range containing the version gives InRange. For 2.5, the first range is Above and
        // the second Below, and the verdicts disagree, so the combined result is Unknown.
        Assert.Equal(expected, MatchScoring.Evaluate(version, parsed, new VersionSchemeRegistry()));
    }

    [Fact]
    public void CraDraftsOnlyForExploitedAffectedMatchesWithDeadlinesFromAwareness()
    {
        using CanonicalStore store = Store();
        // One component hits the KEV finding through its purl, and the other hits the non-KEV CPE
        // finding. Both match, but only the first yields a draft.
        var inventory = new[]
        {
            new ComponentRef { ComponentId = "web", Purl = "pkg:npm/lodash@4.17.20" },
            new ComponentRef { ComponentId = "tls", Cpe = "cpe:2.3:a:openssl:openssl:3.0.1:*:*:*:*:*:*:*", Version = "3.0.1" },
        };
        IReadOnlyList<ProductMatchCandidate> candidates = new MatchService(store).MatchProject(inventory);
        Assert.Equal(2, candidates.Count);
        // BuildAll needs the full finding for each candidate, looked up in the store by the
        // candidate's id.
        var byId = candidates.Select(c => store.GetFinding(c.FindingId)!).ToDictionary(f => f.FindingId);
        var awareness = new DateTimeOffset(2024, 1, 2, 10, 0, 0, TimeSpan.Zero);

        CraReportDraft draft = Assert.Single(CraReportBuilder.BuildAll(candidates, byId, "Gateway", awareness));

        Assert.Equal(("F-PURL", "web", "CVE-2024-0001"), (draft.FindingId, draft.ComponentId, draft.PrimaryId));
        // The early warning is due 24 hours after awareness and the notification 72 hours after.
        // No fix time is supplied, so the final report has no due time and reads as pending.
        Assert.Equal(awareness.AddHours(24), draft.EarlyWarning.Due);
        Assert.Equal(awareness.AddHours(72), draft.Notification.Due);
        Assert.Equal("Final report (14 days after fix): pending", draft.FinalReport.ToString());
        Assert.Contains("Product with digital elements: Gateway  (affected component: web)", draft.NotificationText);
    }

    [Theory]
    [InlineData(CraTrack.ActivelyExploitedVulnerability, "2024-03-15 10:00:00Z")]   // 14 days after the fix
    [InlineData(CraTrack.SevereIncident, "2023-02-28 10:00:00Z")]                   // 72 h + one month, clamped to month end
    public void FinalReportDeadlineFollowsTheTrack(CraTrack track, string due)
    {
        var finding = new CanonicalFinding { FindingId = "F", ExploitState = ExploitState.Active };
        // For the severe-incident track, awareness plus 72 hours reaches the last day of a 31-day
        // month. Adding one month then clamps to the last day of the shorter month that follows.
        var awareness = new DateTimeOffset(2023, 1, 28, 10, 0, 0, TimeSpan.Zero);
        var fix = new DateTimeOffset(2024, 3, 1, 10, 0, 0, TimeSpan.Zero);

        // Build takes the fix time and the track directly. The final deadline counts from the fix
        // on the exploited-vulnerability track and from awareness on the severe-incident track.
        CraReportDraft draft = CraReportBuilder.Build(finding, new ProductMatchCandidate { FindingId = "F" }, "P", awareness, fix, track);

        // An Active exploit state, with no KEV flag, is enough for the finding to count as
        // actively exploited.
        Assert.True(CraReportBuilder.IsActivelyExploited(finding));
        Assert.Equal($"{draft.FinalReport.Name}: {due}", draft.FinalReport.ToString());
    }
}
