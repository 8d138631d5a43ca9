using PelteRa.ViewModels.ToolPanes.CommitHistory;

namespace PelteRa.ViewModels.Services.CommitCompare;

/// <summary>
/// Both versions must come from the same repository, since only one repoPath is passed.
/// </summary>
public interface ICommitCompareDialogService
{
    /// <param name="repoPath">Flat repo store the commits belong to — resolves each
    /// side's sha-256 reference to its captured content.</param>
    void ShowVersionComparison(CommitEntryVM versionA, CommitEntryVM versionB, string repoPath);
}
