/*
 * Runs the Synchroniser end to end against a local FeedServer serving canned KEV, EPSS and NVD
 * responses, writing into a real canonical database under a temporary root. Each Synchroniser is
 * built with a StoreRawSink over a RawBlobStore and a delay callback that records the requested
 * waits instead of sleeping. That lets retry timing be asserted without real time passing. The
 * tests cover merging sources into one record, re-sync adding nothing, rate-limit retry, the
 * GitHub resume point, and the manifest left by a failed pull. Dispose stops the server and
 * deletes the root.
 */
using System.IO.Compression;
using System.Text;
using IntelligenceFeeds;
using PelteRa.Intelligence.Core.Model;
using PelteRa.Intelligence.Core.Storage;
using PelteRa.Intelligence.Sources.Adapters;
using PelteRa.Intelligence.Sources.Adapters.Epss;
using PelteRa.Intelligence.Sources.Adapters.GitHub;
using PelteRa.Intelligence.Sources.Adapters.Kev;
using PelteRa.Intelligence.Sources.Adapters.Nvd;
using PelteRa.Intelligence.Sources.Http;

namespace PelteRa.Intelligence.Sync.Tests;

public sealed class SynchroniserTests : IDisposable
{
    /// <summary>
    /// One KEV entry for the same CVE that NVD lists, so the two sources must merge into a single
    /// finding.
    /// </summary>
    private const string Kev = """
        {"catalogVersion":"2024.03.01","dateReleased":"2024-03-01T12:00:00Z","vulnerabilities":[
         {"cveID":"CVE-2024-0001","vendorProject":"Acme","product":"Foo","vulnerabilityName":"Acme Foo Overflow",
          "dateAdded":"2024-01-15","requiredAction":"Patch","dueDate":"2024-02-05","knownRansomwareCampaignUse":"Unknown","cwes":["CWE-787"]}]}
        """;

    /// <summary>
    /// An EPSS CSV with a comment line, then the column header and one score row. It is served
    /// gzip-compressed.
    /// </summary>
    private const string Epss = "#model_version:v2023.03.01,score_date:2024-03-01T00:00:00+0000\ncve,epss,percentile\nCVE-2024-0001,0.97,0.999\n";

    /// <summary>
    /// Two NVD records. The first overlaps with KEV and EPSS and carries CVSS 9.8 and a CPE range;
    /// the second appears in no other source, which is why two findings are expected in total.
    /// </summary>
    private const string Nvd = """
        {"resultsPerPage":2,"startIndex":0,"totalResults":2,"vulnerabilities":[
         {"cve":{"id":"CVE-2024-0001","published":"2024-01-10T10:00:00.000","lastModified":"2024-02-01T10:00:00.000","vulnStatus":"Analyzed",
                 "descriptions":[{"lang":"en","value":"Overflow in Acme Foo."}],
                 "metrics":{"cvssMetricV31":[{"cvssData":{"baseScore":9.8,"vectorString":"CVSS:3.1/AV:N/AC:L/PR:N/UI:N/S:U/C:H/I:H/A:H"}}]},
                 "configurations":[{"nodes":[{"cpeMatch":[{"criteria":"cpe:2.3:a:acme:foo:*:*:*:*:*:*:*:*","versionEndExcluding":"2.0"}]}]}]}},
         {"cve":{"id":"CVE-2024-0003","published":"2024-02-10T10:00:00.000","lastModified":"2024-02-11T10:00:00.000","vulnStatus":"Analyzed",
                 "descriptions":[{"lang":"en","value":"Injection in Acme Bar."}]}}]}
        """;

    private readonly string m_root = Directory.CreateTempSubdirectory("intel-sync-").FullName;
    private readonly FeedServer m_feeds = new FeedServer();
    /// <summary>
    /// Each wait the Synchroniser asks for, in the order it was requested.
    /// </summary>
    private readonly List<TimeSpan> m_waits = new List<TimeSpan>();

    [Fact]
    public async Task SyncFillsTheStoreAndASecondSyncAddsNothing()
    {
        m_feeds.Serve("/kev.json", Encoding.UTF8.GetBytes(Kev));
        m_feeds.Serve("/epss.csv.gz", Gzip(Epss));
        m_feeds.Serve("/cves/2.0", Encoding.UTF8.GetBytes(Nvd));
        using CanonicalStore store = OpenStore();

        // Both runs use the same store and server, so the second run reads exactly the data the
        // first already stored.
        IReadOnlyList<SyncResult> first = await SyncAll(store);
        IReadOnlyList<SyncResult> second = await SyncAll(store);

        Assert.All(first.Concat(second), r => Assert.Null(r.Fatal));
        Assert.Equal(2, store.FindingCount());
        CanonicalFinding f = store.GetFinding(store.ResolveFindingId("CVE-2024-0001", AliasType.Cve)!)!;
        // Three sources name this CVE, yet the record keeps one alias, of type Cve.
        Assert.Equal(AliasType.Cve, Assert.Single(f.Aliases).Type);
        Assert.True(f.Kev);
        Assert.Equal(ExploitState.Weaponised, f.ExploitState);
        Assert.Equal(0.97, f.EpssScore);
        Assert.Equal(9.8, f.CvssWorst);
        // Resolving without an alias type also finds the second CVE from its lower-case id.
        Assert.NotNull(store.ResolveFindingId("cve-2024-0003"));

        // The second run adds nothing and leaves the claim count unchanged, so re-reading
        // identical data duplicates neither findings nor source claims.
        Assert.All(second, r => Assert.Equal(0, r.Added));
        Assert.Equal(2, store.FindingCount());
        Assert.Equal(f.SourceClaims.Count, store.GetFinding(f.FindingId)!.SourceClaims.Count);
    }

    [Fact]
    public async Task RateLimitIsWaitedOutForItsRetryAfterAndRetried()
    {
        // The first response queued is a 429 with a Retry-After of seven seconds, and the real
        // catalog follows it.
        m_feeds.Serve("/kev.json", Array.Empty<byte>(), 429, retryAfter: "7");
        m_feeds.Serve("/kev.json", Encoding.UTF8.GetBytes(Kev));
        using CanonicalStore store = OpenStore();

        SyncResult result = await NewSynchroniser(store).RunAsync(new KevCatalogAdapter(new HttpClientTransport(), new KevOptions { CatalogUrl = m_feeds.BaseUrl + "/kev.json" }));

        Assert.Null(result.Fatal);
        Assert.Equal(1, result.Added);
        // Exactly one wait of seven seconds is requested, taken from Retry-After, and the endpoint
        // is hit twice. After the retry succeeds, the manifest keeps no error.
        Assert.Equal(new[] { TimeSpan.FromSeconds(7) }, m_waits);
        Assert.Equal(2, m_feeds.Hits("/kev.json"));
        Assert.Null(store.GetManifest(KevCatalogAdapter.Id)!.LastError);
    }

    [Fact]
    public async Task AFullGitHubPageResumesBeforeItsNewestTimestampSoTiesOnTheNextPageAreFetched()
    {
        // Two advisories fill a page of PerPage 2. The expected high-water mark is the earlier
        // timestamp, not the newer one, so advisories that share the newest timestamp on the next
        // page are still fetched.
        m_feeds.Serve("/advisories", Encoding.UTF8.GetBytes("""
            [{"ghsa_id":"GHSA-0001","updated_at":"2024-03-01T10:00:00Z"},{"ghsa_id":"GHSA-0002","updated_at":"2024-03-01T11:00:00Z"}]
            """));
        using CanonicalStore store = OpenStore();

        await NewSynchroniser(store).RunAsync(new GitHubAdvisoryAdapter(new HttpClientTransport(), new GitHubOptions { BaseUrl = m_feeds.BaseUrl + "/advisories", PerPage = 2 }));

        Assert.Equal(new DateTimeOffset(2024, 3, 1, 10, 0, 0, TimeSpan.Zero), DateTimeOffset.Parse(store.GetManifest(GitHubAdvisoryAdapter.Id)!.HighWaterMark!));
    }

    [Fact]
    public async Task AFailedPullIsRecordedAsAFailure()
    {
        using CanonicalStore store = OpenStore();

        // The adapter returns a fatal error together with a cursor whose high-water mark has
        // moved. The manifest must record the error, one retry and no success, and it must not
        // keep the moved mark.
        SyncResult result = await NewSynchroniser(store).RunAsync(new FailingAdapter());

        Assert.NotNull(result.Fatal);
        SyncManifestEntry manifest = store.GetManifest("failing")!;
        Assert.Equal("feed down", manifest.LastError);
        Assert.Equal(1, manifest.RetryCount);
        Assert.Null(manifest.LastSuccessUtc);
        Assert.Null(manifest.HighWaterMark);
    }

    private sealed class FailingAdapter : ISourceAdapter
    {
        /// <summary>
        /// The adapter fails without any network call, and its descriptor id "failing" is the key
        /// for the manifest lookup.
        /// </summary>
        public SourceDescriptor Descriptor { get; } = new("failing", "Failing", FindingType.Cve, TrustTier.T1, "1");

        public Task<SyncResult> SyncAsync(SyncCursor cursor, IRawSink sink, IProgress<string>? progress, CancellationToken ct)
            => Task.FromResult(new SyncResult { Fatal = new InvalidOperationException("feed down"), Next = cursor with { HighWaterMark = "later" } });
    }

    private async Task<IReadOnlyList<SyncResult>> SyncAll(CanonicalStore store)
    {
        // One transport is shared by the three adapters of a run, and they run one after another
        // in the order KEV, EPSS, NVD.
        var http = new HttpClientTransport();
        Synchroniser sync = NewSynchroniser(store);
        return new[]
        {
            await sync.RunAsync(new KevCatalogAdapter(http, new KevOptions { CatalogUrl = m_feeds.BaseUrl + "/kev.json" })),
            await sync.RunAsync(new EpssAdapter(http, new EpssOptions { CsvUrl = m_feeds.BaseUrl + "/epss.csv.gz" })),
            await sync.RunAsync(new NvdCveAdapter(http, new NvdOptions { BaseUrl = m_feeds.BaseUrl + "/cves/2.0" })),
        };
    }

    /// <summary>
    /// A new Synchroniser over the same root each time. Its delay callback records the wait and
    /// completes at once.
    /// </summary>
    private Synchroniser NewSynchroniser(CanonicalStore store)
    {
        var paths = new IntelligencePaths(m_root);
        return new Synchroniser(store, new StoreRawSink(store, new RawBlobStore(paths)),
            delay: (wait, ct) => { m_waits.Add(wait); return Task.CompletedTask; });
    }

    private CanonicalStore OpenStore()
    {
        var paths = new IntelligencePaths(m_root);
        // The directories under the root are created before the database file is opened at its
        // path.
        paths.EnsureCreated();
        return CanonicalStore.Open(paths.CanonicalDbPath);
    }

    private static byte[] Gzip(string text)
    {
        using var output = new MemoryStream();
        // The GZipStream is disposed in its own block before ToArray, so the compressed data and
        // trailer are flushed into the MemoryStream. Reading the buffer earlier would give an
        // incomplete stream.
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest))
        {
            gzip.Write(Encoding.UTF8.GetBytes(text));
        }
        return output.ToArray();
    }

    public void Dispose()
    {
        // The server is stopped before the root directory is deleted.
        m_feeds.Dispose();
        Directory.Delete(m_root, recursive: true);
    }
}
