/*
 * Answers the Intelligence tools' requests against a local canonical vulnerability store. Each
 * public member opens its own store handle through OpenStore or CanonicalStore.Open and disposes
 * it before returning, so no store state lives between calls. Scans build the project's component
 * inventory, match it against cached findings and either return the results as data or, when
 * structured document editing is on, also write them into a new timestamped project folder.
 * SyncOnlineAsync refreshes the cache: the KEV and EPSS sources run first, then a rate-limited NVD
 * pull covers the project's CPEs. ExportBundle and ImportBundle move store contents to and from
 * bundle directories.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Utilities.DotNet.Services;
using PelteRa.Intelligence.Core.Indexing;
using PelteRa.Intelligence.Core.Model;
using PelteRa.Intelligence.Core.Storage;
using PelteRa.Intelligence.Distribution;
using PelteRa.Intelligence.Matching;
using PelteRa.Intelligence.Sources.Adapters;
using PelteRa.Intelligence.Sources.Adapters.Epss;
using PelteRa.Intelligence.Sources.Adapters.Kev;
using PelteRa.Intelligence.Sources.Adapters.Nvd;
using PelteRa.Intelligence.Sources.Http;
using PelteRa.Intelligence.Sync;
using PelteRa.Models.Projects;
using PelteRa.Services.FeatureManagement;

namespace PelteRa.ViewModels.Services.Intelligence
{
  /// <summary>
  /// The process-wide singleton behind the Intelligence tools. Auto-registers at load time so the view model can resolve it without a hard project
  /// reference. The project is passed in as a model and results are returned as plain data.
  /// </summary>
  internal sealed class IntelligenceService : AutoRegisteredGlobalService<IIntelligenceService>, IIntelligenceService
  {
    /// <inheritdoc />
    public long CachedFindingCount
    {
      // Every read opens and disposes a store, so the count reflects whatever has been synced up
      // to that moment, at the cost of an open per access.
      get
      {
        using CanonicalStore store = OpenStore();
        return store.FindingCount();
      }
    }

    /// <inheritdoc />
    public IReadOnlyList<ProductMatchCandidate> Match(IReadOnlyList<ComponentRef> inventory)
    {
      using CanonicalStore store = OpenStore();
      return new MatchService(store).MatchProject(inventory);
    }

    /// <inheritdoc />
    public IFolder? ProjectToStrDocs(IProject project, IReadOnlyList<ComponentRef> inventory)
    {
      // With the feature off this returns null before the store is opened or any matching runs.
      if (!ServiceProvider.GetGlobalService<IFeatureManager>().IsStructuredDocumentEditingEnabled)
      {
        return null;
      }

      using CanonicalStore store = OpenStore();
      IReadOnlyList<ProductMatchCandidate> candidates = new MatchService(store).MatchProject(inventory);
      // Several candidates can point at one finding, so ids are deduplicated before lookup; ids
      // the store cannot resolve drop out through OfType. For example, three candidates over two
      // ids yield at most two findings.
      List<CanonicalFinding> findings = candidates.Select(c => c.FindingId).Distinct().Select(store.GetFinding).OfType<CanonicalFinding>().ToList();
      IFolder folder = project.CreateFolder($"Vulnerability Intelligence {DateTime.Now:yyyy-MM-dd HHmmss}");
      new IntelligenceProjectionWriter().Write(folder, findings, candidates);
      return folder;
    }

    /// <inheritdoc />
    public IntelligenceScanResult ScanProject(IProject project)
    {
      IReadOnlyList<ComponentRef> inventory = ProjectInventoryBuilder.Build(project);
      // An empty inventory returns all-zero counts without opening the store or consulting the
      // feature flag, so the toolOnly value is false here.
      if (inventory.Count == 0)
      {
        return new IntelligenceScanResult(0, 0, 0, null, false);
      }

      // The flag is returned in the result, which lets the caller tell a run that wrote nothing
      // apart from one that found nothing.
      bool toolOnly = !ServiceProvider.GetGlobalService<IFeatureManager>().IsStructuredDocumentEditingEnabled;
      using CanonicalStore store = OpenStore();
      IReadOnlyList<ProductMatchCandidate> candidates = new MatchService(store).MatchProject(inventory);
      List<CanonicalFinding> findings = candidates.Select(c => c.FindingId).Distinct().Select(store.GetFinding).OfType<CanonicalFinding>().ToList();

      string? writtenFolder = null;
      if (!toolOnly)
      {
        IFolder folder = project.CreateFolder($"Vulnerability Intelligence {DateTime.Now:yyyy-MM-dd HHmmss}");
        new IntelligenceProjectionWriter().Write(folder, findings, candidates);
        // Only the folder's name, not a full path, goes back to the caller.
        writtenFolder = folder.Name;
      }

      // These are three different counts: components scanned, distinct resolved findings, and raw
      // candidates, which may include several per finding.
      return new IntelligenceScanResult(inventory.Count, findings.Count, candidates.Count, writtenFolder, toolOnly);
    }

    /// <inheritdoc />
    public VulnerabilityScan ScanRows(IProject project, IProgress<double>? progress = null)
    {
      IReadOnlyList<ComponentRef> inventory = ProjectInventoryBuilder.Build(project);
      using CanonicalStore store = OpenStore();
      // The cache size is read before the empty check, so even a project with no components
      // reports how many findings are cached.
      long cachedFindingCount = store.FindingCount();
      if (inventory.Count == 0)
      {
        // Progress is reported as complete so a progress bar does not stall when there is nothing
        // to scan.
        progress?.Report(1.0);
        return new VulnerabilityScan(Array.Empty<VulnerabilityRow>(), 0, cachedFindingCount);
      }

      // Components are matched one at a time through MatchEngine rather than MatchService, which
      // is what makes the per-component progress below possible.
      MatchEngine engine = new MatchEngine();
      StoreFindingLookup lookup = new StoreFindingLookup(store);
      List<VulnerabilityRow> rows = new List<VulnerabilityRow>();
      for (int i = 0; i < inventory.Count; i++)
      {
        foreach (ProductMatchCandidate c in engine.Match(inventory[i], lookup))
        {
          // The finding can be missing from the store; the row is still added, with null scores
          // and title, Kev false and an empty exploit state.
          CanonicalFinding? f = store.GetFinding(c.FindingId);
          rows.Add(new VulnerabilityRow(
            FindingId: c.FindingId,
            VulnId: f?.PrimaryIdentifier,
            Component: c.ComponentId,
            Cvss: f?.CvssWorst,
            Epss: f?.EpssScore,
            Kev: f?.Kev ?? false,
            Exploit: f?.ExploitState.ToString() ?? string.Empty,
            Version: c.VersionResult.ToString(),
            Confidence: c.Confidence,
            Ambiguous: c.Ambiguous,
            ReviewStatus: c.ReviewStatus,
            DisplayTitle: f is null ? null : FindingDisplay.DisplayTitle(f)));
        }
        // The fraction counts finished components: with four components it reports 0.25, 0.5, 0.75
        // and 1.0.
        progress?.Report((i + 1) / (double)inventory.Count);
      }
      return new VulnerabilityScan(rows, inventory.Count, cachedFindingCount);
    }

    /// <inheritdoc />
    public CraReportResult ProjectCraReports(IProject project)
    {
      IReadOnlyList<ComponentRef> inventory = ProjectInventoryBuilder.Build(project);
      if (inventory.Count == 0)
      {
        return new CraReportResult(0, 0, null, false);
      }

      bool toolOnly = !ServiceProvider.GetGlobalService<IFeatureManager>().IsStructuredDocumentEditingEnabled;
      using CanonicalStore store = OpenStore();
      IReadOnlyList<ProductMatchCandidate> candidates = new MatchService(store).MatchProject(inventory);

      List<CanonicalFinding> findings = candidates.Select(c => c.FindingId).Distinct().Select(store.GetFinding).OfType<CanonicalFinding>().ToList();
      // The ordinal id map is shared by the draft builder and by the lookup that picks which
      // findings are written.
      Dictionary<string, CanonicalFinding> findingsById = findings.ToDictionary(f => f.FindingId, StringComparer.Ordinal);
      IReadOnlyList<CraReportDraft> drafts = CraReportBuilder.BuildAll(candidates, findingsById, project.Name, DateTimeOffset.UtcNow);

      string? writtenFolder = null;
      // No folder is created when no drafts were built, so a clean scan leaves the project
      // untouched.
      if (!toolOnly && drafts.Count > 0)
      {
        // Only findings that at least one draft references are written alongside the drafts; ids
        // missing from the map are dropped.
        List<CanonicalFinding> reported = drafts.Select(d => d.FindingId).Distinct().Select(id => findingsById.TryGetValue(id, out CanonicalFinding? f) ? f : null).OfType<CanonicalFinding>().ToList();
        IFolder folder = project.CreateFolder($"CRA Reports {DateTime.Now:yyyy-MM-dd HHmmss}");
        new CraReportProjectionWriter().Write(folder, drafts, reported);
        writtenFolder = folder.Name;
      }

      return new CraReportResult(inventory.Count, drafts.Count, writtenFolder, toolOnly);
    }

    /// <inheritdoc />
    public string CacheStatus()
    {
      using CanonicalStore store = OpenStore();
      return CacheStatus(store);
    }

    /// <summary>Renders the sync manifest - per-source counts and the last error - as the status string the Intelligence page shows.</summary>
    private static string CacheStatus(CanonicalStore store)
    {
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      sb.AppendLine($"Cache: {store.FindingCount()} canonical findings (version {store.CacheVersion()}).");
      // Sources appear in this fixed order, and any source not listed here never shows in the
      // status.
      string[] sources = new[] { "nvd", "kev", "epss", "osv", "github", "cvelist", "csaf" };
      foreach (string source in sources)
      {
        SyncManifestEntry? entry = store.GetManifest(source);
        // Sources with no manifest, or with neither a successful sync nor any records, are left
        // out of the status.
        if (entry is null || (!entry.LastSuccessUtc.HasValue && entry.RecordCount <= 0))
        {
          continue;
        }
        // The name is left-aligned in eight characters, the time uses the universal sortable "u"
        // format, and the error suffix appears only when an error was recorded.
        sb.AppendLine($"  {source,-8}: {entry.RecordCount} records, last sync {entry.LastSuccessUtc:u}{(string.IsNullOrEmpty(entry.LastError) ? string.Empty : "  (last error: " + entry.LastError + ")")}");
      }
      // Trimming removes the newline left by the last AppendLine.
      return sb.ToString().TrimEnd();
    }

    /// <inheritdoc />
    public async System.Threading.Tasks.Task<string> SyncOnlineAsync(IProject project, string? nvdApiKey, IProgress<string>? progress, System.Threading.CancellationToken ct)
    {
      IntelligencePaths paths = IntelligencePaths.Default();
      paths.EnsureCreated();
      // The store is disposed in the finally block, not by a using declaration, so it stays open
      // across every await and is still released on cancellation or failure.
      CanonicalStore store = CanonicalStore.Open(paths.CanonicalDbPath);
      try
      {
        StoreRawSink sink = new StoreRawSink(store, new RawBlobStore(paths));
        HttpClientTransport http = new HttpClientTransport();
        Synchroniser sync = new Synchroniser(store, sink);

        // KEV and then EPSS are synced in sequence; the second starts only after the first
        // completes.
        progress?.Report("Syncing CISA KEV…");
        await sync.RunAsync(new KevCatalogAdapter(http), progress, ct).ConfigureAwait(false);
        progress?.Report("Syncing FIRST EPSS…");
        await sync.RunAsync(new EpssAdapter(http), progress, ct).ConfigureAwait(false);

        // A null project skips the targeted NVD pull entirely and goes straight to "Sync
        // complete."
        if (project is not null)
        {
          // Only the project's components, and only a bounded number of them: an NVD key allows ~50 requests / 30 s and an anonymous client ~5, so every CPE is a deliberately
          // slow, capped request. The match itself works against whatever is already cached, so an empty pull here just means an empty result, not a failure.
          List<string> cpeBases = ProjectInventoryBuilder.Build(project).Where(c => c.Cpe is not null).Select(c => IdentifierKeys.CpeBase(c.Cpe)).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).Take(12).ToList();
          // With no CPEs the loop below does not run, and the sync still finishes normally.
          if (cpeBases.Count == 0)
          {
            progress?.Report("No SBOM components in the project; skipping targeted NVD pull.");
          }

          // The pause between requests is 6.5 s without a key and 0.7 s with one; twelve CPEs
          // without a key therefore spend 11 × 6.5 = 71.5 s just waiting.
          TimeSpan gap = string.IsNullOrWhiteSpace(nvdApiKey) ? TimeSpan.FromSeconds(6.5) : TimeSpan.FromMilliseconds(700);
          for (int i = 0; i < cpeBases.Count; i++)
          {
            // Cancellation is checked before each request, and the delay and the send also observe
            // the token.
            ct.ThrowIfCancellationRequested();
            string cpeBase = cpeBases[i];
            // The progress label shows only the last colon-separated segment of the CPE base.
            progress?.Report($"NVD {i + 1}/{cpeBases.Count}: {cpeBase.Split(':').LastOrDefault()}");
            HttpFetchRequest request = new HttpFetchRequest($"https://services.nvd.nist.gov/rest/json/cves/2.0?resultsPerPage=200&virtualMatchString={Uri.EscapeDataString(cpeBase)}").With("apiKey", nvdApiKey);
            HttpFetchResult fetch = await http.SendAsync(request, ct).ConfigureAwait(false);
            // A failed fetch or an empty body is skipped without an error, and the loop moves on
            // to the next CPE.
            if (fetch.IsSuccess && fetch.Body is not null)
            {
              NvdPage page = NvdResponseParser.Parse(fetch.Body, "nvd", DateTimeOffset.UtcNow);
              foreach (PelteRa.Intelligence.Sources.Adapters.SyncItem item in page.Items)
              {
                // Items are written one at a time under the "nvd" source name through the same
                // sink the synchroniser uses.
                await sink.WriteAsync("nvd", item, ct).ConfigureAwait(false);
              }
            }
            // No pause follows the last request.
            if (i + 1 < cpeBases.Count)
            {
              await System.Threading.Tasks.Task.Delay(gap, ct).ConfigureAwait(false);
            }
          }
        }

        progress?.Report("Sync complete.");
        // The status is rendered from the same open store, so it reflects this sync's writes.
        return CacheStatus(store);
      }
      finally
      {
        store.Dispose();
      }
    }

    /// <inheritdoc />
    public string ExportBundle()
    {
      IntelligencePaths paths = IntelligencePaths.Default();
      paths.EnsureCreated();
      // The export directory is named from the local time to the second, under the bundle root.
      string target = Path.Combine(paths.BundlesRoot, "export-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
      using CanonicalStore store = CanonicalStore.Open(paths.CanonicalDbPath);
      // The bundle is written straight from the open store, and the target path is returned so the
      // caller can show it.
      IntelligenceBundle.Write(target, store, BundleType.Baseline, 0, new NullBundleSigning(), "1");
      return target;
    }

    /// <inheritdoc />
    public int ImportBundle(string bundleDirectory)
    {
      using CanonicalStore store = OpenStore();
      // The returned number is whatever IntelligenceBundle.Import reports for this directory.
      return IntelligenceBundle.Import(bundleDirectory, store, new NullBundleSigning());
    }

    /// <summary>Opens the canonical store under the app-data locations. The caller owns the handle and must dispose it.</summary>
    private static CanonicalStore OpenStore()
    {
      IntelligencePaths paths = IntelligencePaths.Default();
      // The directories are created before the open, so the database path's folder exists on first
      // use.
      paths.EnsureCreated();
      return CanonicalStore.Open(paths.CanonicalDbPath);
    }
  }
}
