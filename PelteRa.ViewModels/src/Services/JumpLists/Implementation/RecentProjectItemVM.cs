using System.IO;
using System.Windows.Input;
using Utilities.DotNet.WPF.Commands;

namespace PelteRa.ViewModels.Services.JumpLists.Implementation;

/// <summary>
/// One recent project as shown in a list, with a command that opens it in the workspace.
/// </summary>
public sealed class RecentProjectItemVM
{
    public string FilePath { get; }

    /// Parent directory included deliberately: basenames alone collide across unrelated projects.
    public string DisplayName => Path.GetFileNameWithoutExtension(FilePath) + @"  (" + Path.GetDirectoryName(FilePath) + @")";

    public ICommand OpenFileCommand { get; }

    public RecentProjectItemVM(string filePath, WorkspaceVM workspace)
    {
        FilePath = filePath;
        OpenFileCommand = new DelegateCommand(() =>
        {
            // The command reads FilePath when it runs, not a captured copy.
            workspace.OpenFile(this.FilePath, true);
        });
    }
}
