namespace PelteRa.Services.Configuration;

/// <summary>Creates the clipboard transfer log dialog (copy / paste with per-item issues).
/// The dialog itself (WPF) lives in the client.</summary>
public interface IOperationLogDialogCreator
{
    /// <summary>
    /// Display only: it returns nothing, so the caller gets no confirmation back.
    /// </summary>
    void ShowLog(string title, string summary, IReadOnlyList<string> entries);
}
