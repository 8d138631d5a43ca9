namespace PelteRa.ViewModels.Export
{
  using System.Collections.Generic;

  /// <summary>
  /// One row of the Excel export document list — a document and the view to export it against.
  /// </summary>
  /// <param name="DocumentName">The document's display name.</param>
  /// <param name="ViewNames">The views to choose from.</param>
  /// <param name="SelectedViewName">The document's current view choice, one of <paramref name="ViewNames"/>.</param>
  public sealed record ExcelExportDocumentRow(
    string DocumentName,
    IReadOnlyList<string> ViewNames,
    string SelectedViewName)
  {
    /// <summary>
    /// The choice that leaves the document out of the export.
    /// </summary>
    public const string NOT_EXPORTED = "Not exported";

    /// <summary>
    /// Whether the document is exported at all — false for the "Not exported" choice.
    /// </summary>
    public bool IsExported => this.SelectedViewName != NOT_EXPORTED;
  }
}
