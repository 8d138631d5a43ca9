/*
 * Holds the single row-scope value picked in an Excel export dialog.
 */
using PelteRa.ViewModels.Export;

namespace PelteRa.Services.Configuration {

    public sealed record ExcelExportDialogResult(EExportRowScope RowScope);

}
