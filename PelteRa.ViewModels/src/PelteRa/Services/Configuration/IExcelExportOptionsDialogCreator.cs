namespace PelteRa.Services.Configuration;

/// <summary>Creates the Excel export options dialog and reports whether the export
/// should proceed. The dialog itself (WPF) lives in the client.</summary>
public interface IExcelExportOptionsDialogCreator
{
    /// <summary>Show the export options dialog for the given request; returns the
    /// user's confirmation and the (possibly edited) header-columns text.</summary>
    ExcelExportDialogResult ShowDialog(ExcelExportDialogRequest request);
}
