namespace PelteRa.Services.Configuration;

/// <summary>Creates the PDF export options dialog and reports whether the export should
/// proceed. The dialog itself (WPF) lives in the client.</summary>
public interface IPdfExportOptionsDialogCreator
{
    /// <summary>Show the export options dialog for the given request; returns the
    /// user's confirmation and the chosen options.</summary>
    PdfExportDialogResult ShowDialog(PdfExportDialogRequest request);
}
