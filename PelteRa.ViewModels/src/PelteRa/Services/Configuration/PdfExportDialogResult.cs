/*
 * Carries the PDF export options, view name and row scope chosen for an export.
 */
using PelteRa.Export.Pdf.StructuredDocuments;
using PelteRa.ViewModels.Export;

namespace PelteRa.Services.Configuration
{
    public sealed record PdfExportDialogResult(PdfExportOptions Options, string ViewName, EExportRowScope RowScope);
}
