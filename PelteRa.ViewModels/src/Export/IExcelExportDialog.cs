/*
 * The creator builds an Excel export dialog over the given document rows, and the dialog exposes
 * those rows and a nullable ShowDialog result.
 */
namespace PelteRa.ViewModels.Export;

public interface IExcelExportDialogCreator
{
    IExcelExportDialog CreateDialog(IReadOnlyList<ExcelExportDocumentRow> rows);
}

public interface IExcelExportDialog
{
    IReadOnlyList<ExcelExportDocumentRow> Rows { get; }

    bool? ShowDialog();
}
