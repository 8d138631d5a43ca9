using System.Collections.Generic;
using LibGit2Sharp;

namespace PelteRa.Services.Git;

/// <summary>
/// Provides commit history retrieval and querying for file or repository level.
/// </summary>
public interface IGitHistoryService
{
    /// <summary>
    /// A null filePath means repository-wide history; maxCount caps the number of commits returned.
    /// </summary>
    IReadOnlyList<CommitInfo> GetHistory(string repoPath, string filePath = null, int maxCount = 100);

    CommitInfo GetCommit(string repoPath, string commitSha);

    IReadOnlyList<CommitInfo> GetDirectoryHistory(string repoPath, string directoryPath, int maxCount = 100);

    /// <summary>
    /// Files touched by the given commit, each with its change type.
    /// </summary>
    IReadOnlyList<ChangedFileInfo> GetChangedFiles(string repoPath, string commitSha);

    IReadOnlyList<(string Name, string CommitSha)> GetTags(string repoPath);
}
