using PelteRa.ViewModels.Services.Git;
using Utilities.DotNet.Services;

namespace PelteRa.Dialogs.Git;

/// <summary>
/// Desktop implementation of <see cref="IGitDialogService"/>: the commit, label, recover and
/// annotated-tag prompts. Each dialog is modal over the main window; a cancelled one yields null.
/// </summary>
internal sealed class GitDialogService : AutoRegisteredGlobalService<IGitDialogService>, IGitDialogService
{
    public string? ShowCommitDialog()
    {
        return ShowInputDialog("Commit", "Describe the changes:");
    }

    public string? ShowLabelDialog()
    {
        return ShowInputDialog("Label", "Name of the label:");
    }

    public string? ShowRecoverDialog(IReadOnlyList<string> labels)
    {
        var dialog = new GitRecoverDialog(labels);
        return dialog.ShowDialog() == true ? dialog.SelectedLabel : null;
    }

    public AnnotatedTagInput? ShowAnnotatedTagDialog(string title)
    {
        var dialog = new CreateAnnotatedTagDialog(title);
        if (dialog.ShowDialog() != true)
            return null;

        return new AnnotatedTagInput { Name = dialog.TagName, Message = dialog.TagMessage };
    }

    private static string? ShowInputDialog(string title, string prompt)
    {
        var dialog = new GitInputDialog(title, prompt);
        return dialog.ShowDialog() == true ? dialog.InputText : null;
    }
}
