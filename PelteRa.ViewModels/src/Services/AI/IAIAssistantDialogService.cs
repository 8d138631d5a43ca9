using PelteRa.ViewModels.Common.RichText;

namespace PelteRa.ViewModels.Services.AI;

/// <summary>
/// Opens the AI assistant window with a prefilled initial prompt for the
/// "Send to AI assistant" flow of long-text editors.
/// </summary>
public interface IAIAssistantDialogService
{
    /// <summary>
    /// Shows the existing AI assistant window with its single instance, preferring an
    /// active AI window (lightweight preview or full-fledged conversation) and falling
    /// back to re-activating the current one, without changing anything beyond its
    /// activation.
    /// </summary>
    void ShowAIAssistant();

    /// <summary>
    /// Shows the AI assistant window with the given prompt pre-filled, queued as a
    /// rich-attachment message to auto-send once the setup is ready.
    /// </summary>
    /// <param name="initialPrompt">The prompt text to pre-fill.</param>
    /// <param name="rawAttachmentPath">Local path to a temporary .xhtml/.md file
    /// encoding the args.Value rich payload.</param>
    /// <param name="applyTargetProjectRoot">Optional path of the project the assistant
    /// is launched for; when set, the assistant's apply operations (EditFile,
    /// ApplyProposedPatch) are sandboxed to files under this project root, while
    /// read-only tools (ListFiles, SearchRepo, ConsultStandards) remain usable.
    /// Null when not launching from a project editing context.</param>
    void ShowAIAssistant(string initialPrompt, string rawAttachmentPath, string? applyTargetProjectRoot = null);
}
