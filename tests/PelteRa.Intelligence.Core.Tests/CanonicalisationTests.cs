/*
 * Checks how findings from several sources fold into one canonical record. CanonicalMerge.Merge is
 * applied field by field to a target record. Canonicaliser.Ingest looks up existing records by
 * identifier and alias, and it creates new records with ids from the factory it was given. The
 * tests pin the merge policy, matching of identifiers without regard to case, the joining of two
 * records through a candidate that names both, and that a repeated FindingId does not overwrite an
 * existing record.
 */
using PelteRa.Intelligence.Core.Canonicalisation;
using PelteRa.Intelligence.Core.Model;

namespace PelteRa.Intelligence.Core.Tests;

public class CanonicalisationTests
{
    /// <summary>
    /// Two fixed UTC instants, the first earlier than the second, so the earliest-published rule
    /// and the latest-modified rule can be told apart.
    /// </summary>
    private static readonly DateTimeOffset s_jan05 = new(2024, 1, 5, 0, 0, 0, TimeSpan.Zero);
    private static readonly DateTimeOffset s_feb01 = new(2024, 2, 1, 0, 0, 0, TimeSpan.Zero);

    [Fact]
    public void TwoSourcesOnOneCveMergeIntoOneRecord()
    {
        // The KEV-style source uses a lower-case CVE id and the NVD-style source uses upper case,
        // so the single-alias assertion holds only if both resolve to one alias.
        var kev = new CanonicalFinding { PrimaryIdentifier = "cve-2024-0001", Kev = true, KevAdded = s_jan05, ExploitState = ExploitState.Weaponised,
                                         CanonicalDescription = "KEV text", CvssWorst = 5.0, Published = s_jan05, LastSourceModified = s_jan05 };
        kev.Aliases.Add(new Alias("cve-2024-0001", AliasType.Cve));
        var nvd = new CanonicalFinding { PrimaryIdentifier = "CVE-2024-0001", CanonicalDescription = "NVD text", CvssWorst = 9.8,
                                         Published = s_feb01, LastSourceModified = s_feb01, State = FindingState.Rejected };
        nvd.Aliases.Add(new Alias("CVE-2024-0001", AliasType.Cve));

        // The target starts empty apart from its id, so every asserted field comes from the two
        // merges. KEV is merged first, which makes the NVD candidate the later source for the
        // description.
        var target = new CanonicalFinding { FindingId = "SS-2024-000001" };
        CanonicalMerge.Merge(target, kev);
        CanonicalMerge.Merge(target, nvd);

        Assert.Equal(FindingType.Cve, target.Type);
        Assert.Single(target.Aliases);
        // Worst CVSS is the maximum: 9.8 from NVD beats 5.0 from KEV, even though KEV was merged
        // first.
        Assert.Equal(9.8, target.CvssWorst);
        Assert.True(target.Kev);
        Assert.Equal(ExploitState.Weaponised, target.ExploitState);
        Assert.Equal("NVD text", target.CanonicalDescription);     // newer source text wins
        Assert.Equal(s_jan05, target.Published);                    // earliest
        Assert.Equal(s_feb01, target.LastSourceModified);           // latest
        Assert.Equal(FindingState.Rejected, target.State);
    }

    [Fact]
    public void AliasGraphJoinsRecordsThroughABridgingCandidate()
    {
        int n = 0;
        // The factory yields F1, F2 and so on from the captured counter, so each newly created
        // record gets a distinct id.
        var canon = new Canonicaliser(() => "F" + ++n);
        var ghsa = new CanonicalFinding { Type = FindingType.Ghsa };
        ghsa.Aliases.Add(new Alias("GHSA-aaaa-bbbb-cccc", AliasType.Ghsa));
        Assert.Equal(FindingType.Ghsa, canon.Ingest(ghsa).Type);    // a new record takes its first source's type
        canon.Ingest(new CanonicalFinding { Type = FindingType.Cve, PrimaryIdentifier = "CVE-2024-0002" });
        Assert.Equal(2, canon.Findings.Count);

        // The bridge names the CVE record in lower case and the GHSA record in mixed case, so it
        // links both records only if both lookups ignore case.
        var bridge = new CanonicalFinding { PrimaryIdentifier = "cve-2024-0002" };
        bridge.Aliases.Add(new Alias("ghsa-AAAA-bbbb-cccc", AliasType.Ghsa));
        CanonicalFinding joined = canon.Ingest(bridge);

        // After the join, one record is left and it is the one returned. It keeps the upper-case
        // CVE identifier and the Cve type, not the Ghsa type of the first-created record.
        Assert.Same(joined, Assert.Single(canon.Findings));
        Assert.Equal("CVE-2024-0002", joined.PrimaryIdentifier);
        Assert.Equal(FindingType.Cve, joined.Type);
    }

    [Fact]
    public void ANewRecordNeverReplacesOneWithTheSameFindingId()
    {
        int n = 0;
        var canon = new Canonicaliser(() => "F" + ++n);
        // Both candidates carry FindingId X but name different CVEs. The second must become a
        // separate record, so the count is two and the first CVE still resolves to the record with
        // CVSS 9.8.
        canon.Ingest(new CanonicalFinding { FindingId = "X", PrimaryIdentifier = "CVE-2024-0001", CvssWorst = 9.8 });
        canon.Ingest(new CanonicalFinding { FindingId = "X", PrimaryIdentifier = "CVE-2024-0002" });

        Assert.Equal(2, canon.Findings.Count);
        Assert.Equal(9.8, canon.Ingest(new CanonicalFinding { PrimaryIdentifier = "CVE-2024-0001" }).CvssWorst);
    }
}
