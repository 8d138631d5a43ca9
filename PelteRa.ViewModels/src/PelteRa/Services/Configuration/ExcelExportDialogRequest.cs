/*
 * Input for an Excel export dialog: document title, active view name and row-scope options.
 */
using PelteRa.ViewModels.Export;

namespace PelteRa.Services.Configuration {

    public sealed record ExcelExportDialogRequest(
        string DocumentTitle,
        string ActiveViewName,
        ExportRowScopeOptions RowScope);

}
