using System.Collections.Generic;
using LibGit2Sharp;

namespace PelteRa.Services.Git;

/// <summary>
/// Provides file-level history and operations for working tree files
/// and structured document ContentItems.
/// </summary>
public interface IFileHistoryService
{
    /// <summary>
    /// Retrieves the full commit history for a specific file.
    /// </summary>
    IReadOnlyList<FileVersionInfo> GetFileHistory(string repoPath, string filePath, int maxCount = 50);

    /// <summary>
    /// Retrieves the state of a file at a specific commit.
    /// </summary>
    FileVersionInfo GetFileAtCommit(string repoPath, string filePath, string commitSha);

    /// <summary>
    /// Restores a file to a previous commit without automatically committing new changes.
    /// </summary>
    void RestoreFileToCommit(string repoPath, string filePath, string commitSha);

    /// <summary>
    /// Retrieves the content of a file as it existed at a given commit.
    /// </summary>
    string GetFileContent(string repoPath, string filePath, string commitSha);

    /// <summary>
    /// Retrieves the size in bytes of a file blob at a specific commit.
    /// </summary>
    long GetFileSize(string repoPath, string filePath, string commitSha);
}
