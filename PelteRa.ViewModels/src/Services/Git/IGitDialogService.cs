namespace PelteRa.ViewModels.Services.Git;

public interface IGitDialogService
{
    /// <summary>
    /// Commit and label prompts return their text as a nullable string.
    /// </summary>
    string? ShowCommitDialog();

    string? ShowLabelDialog();

    string? ShowRecoverDialog(IReadOnlyList<string> labels);

    /// <summary>
    /// Prompts for an annotated tag name and message — the team's tagged baseline from
    /// the working tree. Returns null when cancelled or the required fields are empty.
    /// </summary>
    AnnotatedTagInput? ShowAnnotatedTagDialog(string title);
}

/// <summary>
/// Mutable struct: copies are independent, so changing a copy leaves the original unchanged.
/// </summary>
public struct AnnotatedTagInput
{
    public string Name;

    public string Message;
}
