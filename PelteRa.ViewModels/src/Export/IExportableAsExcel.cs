/*
 * Implemented by objects that offer an Excel export action.
 */
namespace PelteRa.ViewModels.Export;

public interface IExportableAsExcel
{
    void ExportAsExcel();
}
