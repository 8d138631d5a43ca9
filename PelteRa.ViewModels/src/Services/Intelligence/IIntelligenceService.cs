using PelteRa.Intelligence.Matching;
using PelteRa.Models.Projects;
using System.Threading;

namespace PelteRa.ViewModels.Services.Intelligence;

/// <summary>
/// Service layer between the intelligence backend and the WPF UI — the only
/// backend surface a ViewModel touches.
/// </summary>
public interface IIntelligenceService
{
    /// <summary>Number of findings held in the local cache.</summary>
    long CachedFindingCount { get; }

    /// <summary>Offline matching against the bundled catalog.</summary>
    IReadOnlyList<ProductMatchCandidate> Match(IReadOnlyList<ComponentRef> inventory);

    /// <summary>Writes the given component inventory into the project as structured documents.</summary>
    IFolder ProjectToStrDocs(IProject project, IReadOnlyList<ComponentRef> inventory);

    /// <summary>Scans the project for its components.</summary>
    IntelligenceScanResult ScanProject(IProject project);

    /// <summary>Describes the state of the local cache.</summary>
    string CacheStatus();

    /// <summary>Online: fetches the NVD data and refreshes the local cache.</summary>
    Task<string> SyncOnlineAsync(IProject project, string nvdApiKey, IProgress<string> progress, CancellationToken ct);

    /// <summary>Exports the cached data as a bundle.</summary>
    string ExportBundle();

    /// <summary>Imports a bundle from the given directory.</summary>
    int ImportBundle(string bundleDirectory);

    /// <summary>Scans the project's rows for potential vulnerabilities. Reports progress as a percentage.</summary>
    VulnerabilityScan? ScanRows(IProject project, IProgress<double>? progress = null);

    /// <summary>Runs the project CRA evaluation.</summary>
    CraReportResult? ProjectCraReports(IProject project);
}
