/*
 * Exercises the export and import of intelligence bundles. IntelligenceBundle.Write writes the
 * findings of a source store into files in a temporary directory, together with a manifest, a
 * per-file hash list and a signature. Import checks those files before loading the findings into
 * another store. The constructor seeds the source store with one active CVE finding and one
 * withdrawn vendor finding. Each test writes into the same directory, and Dispose closes the
 * source store and removes the directory.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelteRa.Intelligence.Core.Model;
using PelteRa.Intelligence.Core.Storage;

namespace PelteRa.Intelligence.Distribution.Tests;

public sealed class BundleTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own temporary
    /// directory, which Dispose deletes recursively.
    /// </summary>
    private readonly string m_dir = Directory.CreateTempSubdirectory("intel-bundle-").FullName;
    private readonly CanonicalStore m_source = CanonicalStore.OpenInMemory();

    public BundleTests()
    {
        var f = new CanonicalFinding { FindingId = "SS-2024-000001", Type = FindingType.Cve, PrimaryIdentifier = "CVE-2024-0001", CvssWorst = 9.8,
                                       EpssScore = 0.97, Kev = true, ExploitState = ExploitState.Weaponised };
        f.Aliases.Add(new Alias("CVE-2024-0001", AliasType.Cve, "CISA"));
        f.AffectedRanges.Add(new AffectedRange("cpe", "cpe:2.3:a:acme:foo", null, "2.0"));
        f.SourceClaims.Add(new SourceClaim("nvd", ClaimKind.Cvss, CvssVector: "CVSS:3.1/AV:N", CvssScore: 9.8));
        m_source.UpsertFinding(f);
        // A withdrawn vendor finding with a requested CVE, so the manifest counts one withdrawn
        // finding and the round trip carries the PotentialInfo data.
        var withdrawn = new CanonicalFinding { FindingId = "SSV-2024-00001", Type = FindingType.Vendor, State = FindingState.Withdrawn,
                                               Potential = new PotentialInfo(CveRequest: CveRequestStatus.Requested) };
        m_source.UpsertFinding(withdrawn);
    }

    [Fact]
    public void ExportedBundleImportsTheSameFindingsIntoAnEmptyStore()
    {
        BundleManifest manifest = IntelligenceBundle.Write(m_dir, m_source, BundleType.Baseline, 0, new NullBundleSigning(), "1");
        using CanonicalStore target = CanonicalStore.OpenInMemory();

        int imported = IntelligenceBundle.Import(m_dir, target, new NullBundleSigning());

        Assert.Equal((2, 1), (manifest.FindingCount, manifest.WithdrawnCount));
        Assert.Equal(2, imported);
        foreach (string id in m_source.AllFindingIds())
        {
            // Findings are compared through their JSON form, so every serialised property,
            // including aliases, ranges and claims, must survive the round trip, not just object
            // shape.
            Assert.Equal(JsonSerializer.Serialize(m_source.GetFinding(id)), JsonSerializer.Serialize(target.GetFinding(id)));
        }
        // The imported store resolves the lower-case CVE alias to the seeded finding id.
        Assert.Equal("SS-2024-000001", target.ResolveFindingId("cve-2024-0001", AliasType.Cve));
    }

    [Fact]
    public void RejectedFindingIsListedAsWithdrawn()
    {
        // A Rejected finding is added next to the Withdrawn one, and the withdrawn count becomes
        // two, so both states are listed as withdrawn.
        m_source.UpsertFinding(new CanonicalFinding { FindingId = "SS-2024-000002", Type = FindingType.Cve, State = FindingState.Rejected });

        BundleManifest manifest = IntelligenceBundle.Write(m_dir, m_source, BundleType.Baseline, 0, new NullBundleSigning(), "1");

        Assert.Equal(2, manifest.WithdrawnCount);
    }

    [Fact]
    public void ImportedFindingIdIsNotHandedOutAgain()
    {
        IntelligenceBundle.Write(m_dir, m_source, BundleType.Baseline, 0, new NullBundleSigning(), "1");
        using CanonicalStore target = CanonicalStore.OpenInMemory();

        IntelligenceBundle.Import(m_dir, target, new NullBundleSigning());

        // The imported SS-2024-000001 holds sequence 1, so the next sequence the store hands out
        // must be 2 rather than reuse that id.
        Assert.Equal(2, target.NextFindingSequence());
    }

    [Theory]
    [InlineData(false, "hash mismatch for canonical.json")]
    [InlineData(true, "signature verification failed")]
    public void BundleAlteredAfterExportIsRefused(bool rehashed, string reason)
    {
        using RSA rsa = RSA.Create(2048);
        // The bundle is signed with a real RSA key, and the verifier below uses the same key, so a
        // refusal can only come from the edited content.
        IntelligenceBundle.Write(m_dir, m_source, BundleType.Baseline, 0, new RsaBundleSigner(rsa));
        string canonical = Path.Combine(m_dir, IntelligenceBundle.CanonicalFile);
        // Replacing 9.8 with 1.0 alters the CVSS values in the canonical file after its hash was
        // recorded.
        File.WriteAllText(canonical, File.ReadAllText(canonical).Replace("9.8", "1.0"));
        // When rehashed, the hash list is updated to match the edited file, so the hash check
        // passes and the signature check must catch the change. Otherwise the stale hash is what
        // the import reports.
        if (rehashed)
        {
            string hashesPath = Path.Combine(m_dir, IntelligenceBundle.HashesFile);
            var hashes = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(hashesPath))!;
            // Each entry is a lower-case hex SHA-256 digest of the file's bytes, keyed by file
            // name.
            hashes[IntelligenceBundle.CanonicalFile] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(canonical))).ToLowerInvariant();
            File.WriteAllText(hashesPath, JsonSerializer.Serialize(hashes));
        }
        using CanonicalStore target = CanonicalStore.OpenInMemory();

        var ex = Assert.Throws<InvalidOperationException>(() => IntelligenceBundle.Import(m_dir, target, new RsaBundleVerifier(rsa)));

        Assert.Contains(reason, ex.Message);
        // A refused bundle must leave the target store with no findings at all.
        Assert.Equal(0, target.FindingCount());
    }

    public void Dispose()
    {
        m_source.Dispose();
        Directory.Delete(m_dir, recursive: true);
    }
}
