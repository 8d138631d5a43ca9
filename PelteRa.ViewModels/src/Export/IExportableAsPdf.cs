/*
 * Implemented by objects that offer a PDF export action.
 */
namespace PelteRa.ViewModels.Export;

public interface IExportableAsPdf
{
    void ExportAsPdf();
}
