using PelteRa.ViewModels.Dialogs.Versioning;

namespace PelteRa.ViewModels.Services.Versioning;

/// <summary>
/// Surfaces merge-line decision records as colleague messages and prompts for an
/// outcome, signature, and message when the user chooses to record one.
/// </summary>
public interface IStrDocDecisionsDialogService
{
    /// <summary>
    /// Surfaces merge-line decision records as colleague messages (own company
    /// only) with an option to resolve one into an outcome; returns the file to
    /// re-analyze. The resolve prompt asks for the outcome, signature, and message.
    /// </summary>
    string? ShowDecisions(StrDocMergeVM merge);
}
