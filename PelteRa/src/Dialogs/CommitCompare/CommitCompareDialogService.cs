using System.Windows;
using PelteRa.Services.Git;
using PelteRa.ViewModels.Dialogs.CommitCompare;
using PelteRa.ViewModels.Services.CommitCompare;
using PelteRa.ViewModels.ToolPanes.CommitHistory;
using Utilities.DotNet.Services;

namespace PelteRa.Dialogs.CommitCompare;

/// <summary>
/// Desktop implementation of <see cref="ICommitCompareDialogService"/>: shows what changed between two
/// versions of the repository, modal over the main window.
/// </summary>
internal sealed class CommitCompareDialogService : AutoRegisteredGlobalService<ICommitCompareDialogService>, ICommitCompareDialogService
{
    public void ShowVersionComparison(CommitEntryVM versionA, CommitEntryVM versionB, string repoPath)
    {
        var window = new CommitCompareWindow(new CommitCompareVM(versionA, versionB, repoPath, new GitHistoryService()))
        {
            Owner = Application.Current.MainWindow,
        };

        window.ShowDialog();
    }
}
