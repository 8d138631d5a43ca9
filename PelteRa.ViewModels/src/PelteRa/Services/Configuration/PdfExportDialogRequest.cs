/*
 * Input for a PDF export or print dialog: title, available and active view names, initial options
 * and row scope.
 */
using System.Collections.Generic;
using PelteRa.Export.Pdf.StructuredDocuments;
using PelteRa.ViewModels.Export;

namespace PelteRa.Services.Configuration {

    public sealed record PdfExportDialogRequest(
        string DocumentTitle,
        IReadOnlyList<string> ViewNames,
        string ActiveViewName,
        PdfExportOptions Initial,
        bool ForPrint,
        ExportRowScopeOptions RowScope);

}
