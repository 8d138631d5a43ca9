using System.Collections.Generic;

namespace PelteRa.ViewModels.Services.Intelligence
{
  /// <summary>
  /// Outcome of <see cref="IIntelligenceService.ScanProject"/>: how many components, findings and match candidates the scan saw, and the
  /// folder the finding and candidate documents were written to. <paramref name="WrittenFolder"/> is null when nothing was written, which is
  /// the case for an empty inventory and for a tool-only run (<paramref name="ToolOnly"/>: structured-document editing is not licensed).
  /// </summary>
  public sealed record IntelligenceScanResult(int ComponentCount, int FindingCount, int CandidateCount, string? WrittenFolder, bool ToolOnly);

  /// <summary>
  /// Outcome of <see cref="IIntelligenceService.ScanRows"/>: one row per match candidate, the number of components scanned and the number of
  /// findings in the local cache the scan ran against.
  /// </summary>
  public sealed record VulnerabilityScan(IReadOnlyList<VulnerabilityRow> Rows, int ComponentCount, long CachedFindingCount);

  /// <summary>
  /// One match candidate of a <see cref="VulnerabilityScan"/>, flattened with the finding it points to. The finding's fields are null (and
  /// <paramref name="Kev"/> false, <paramref name="Exploit"/> empty) when the finding is no longer in the cache.
  /// </summary>
  public sealed record VulnerabilityRow(
    string FindingId,
    string? VulnId,
    string Component,
    double? Cvss,
    double? Epss,
    bool Kev,
    string Exploit,
    string Version,
    double Confidence,
    bool Ambiguous,
    string ReviewStatus,
    string? DisplayTitle);

  /// <summary>
  /// Outcome of <see cref="IIntelligenceService.ProjectCraReports"/>: the number of components scanned, the number of CRA report drafts and
  /// the folder they were written to; <paramref name="WrittenFolder"/> is null when no draft was written (none reportable, or a tool-only run).
  /// </summary>
  public sealed record CraReportResult(int ComponentCount, int ReportCount, string? WrittenFolder, bool ToolOnly);
}
