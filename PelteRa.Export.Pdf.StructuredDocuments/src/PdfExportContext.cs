/*
 * Immutable record that gathers the document to export, its attribute column configurations,
 * descriptive metadata and the export options, all set once through init-only properties.
 */
using PelteRa.Export.Pdf.StructuredDocuments.Helpers;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Items;

namespace PelteRa.Export.Pdf.StructuredDocuments;

public sealed record PdfExportContext
{
    public required IStructuredDocument Document { get; init; }

    public required IReadOnlyList<IAttributesExportConfiguration> Columns { get; init; }

    /// <summary>
    /// When left null, ExportedItems falls back to every item of Document, so a subset is exported
    /// only if this is set.
    /// </summary>
    public IReadOnlyList<IStructuredDocumentItem>? Items { get; init; }

    public IReadOnlyList<IStructuredDocumentItem> ExportedItems => Items ?? Document.Items;

    public string? ViewName { get; init; }

    public string? ProjectName { get; init; }

    public string? DocumentPath { get; init; }

    public string? Title { get; init; }

    public PdfLifecycleInfo? Lifecycle { get; init; }

    public PdfBaselineInfo? Baseline { get; init; }

    public string? ExportedBy { get; init; }

    /// <summary>
    /// Defaults to the moment the record is created, not the moment rendering runs.
    /// </summary>
    public DateTimeOffset ExportedAt { get; init; } = DateTimeOffset.Now;

    public string? AppVersion { get; init; }

    public Func<Guid, string?>? DocumentNameResolver { get; init; }

    public PdfExportOptions Options { get; init; } = PdfExportOptions.Default;

    /// <summary>
    /// A non-blank Title wins; otherwise the file name without its extension is used, with
    /// underscores turned into spaces, so My_Spec.json gives My Spec.
    /// </summary>
    public string EffectiveTitle =>
        !string.IsNullOrWhiteSpace(Title) ? Title! : Path.GetFileNameWithoutExtension(Document.File.Name).Replace('_', ' ').Trim();
}
