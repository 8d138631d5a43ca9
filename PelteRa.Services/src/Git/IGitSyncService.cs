using System.Collections.Generic;
using System.Linq;
using LibGit2Sharp;
using LibGit2Sharp.Handlers;

namespace PelteRa.Services.Git;

public enum SyncOutcome
{
    UpToDate,
    Pulled,
    Pushed,
    PulledAndPushed,
    /// <summary>The pull left the working tree in a merge/rebase conflict needing resolution.</summary>
    Conflicts,
    /// <summary>Unpublished local repository (no upstream configured).</summary>
    NoUpstream,
    /// <summary>No remote configured at all.</summary>
    NoRemote,
    Error,
}

public interface IGitSyncService
{
    GitDivergence GetStatus(string repoPath);
    /// <summary>
    /// Set push to false to only pull. Credentials are optional, and the result reports one
    /// SyncOutcome.
    /// </summary>
    SyncResult Sync(string repoPath, bool push = true, CredentialsHandler credentials = null);
    IReadOnlyList<string> GetConflictedPaths(string repoPath);
    ConflictVersions GetConflictVersions(string repoPath, string relativePath);
    /// <summary>
    /// Stages caller-supplied merged text for the path, while StageResolvedSide takes one side
    /// whole.
    /// </summary>
    void StageResolved(string repoPath, string relativePath, string mergedContent);
    void StageResolvedSide(string repoPath, string relativePath, bool keepOurs);
    /// <summary>
    /// Abandons the in-progress merge.
    /// </summary>
    void AbortMerge(string repoPath);
    /// <summary>
    /// Records the merge once every conflicted path has been staged.
    /// </summary>
    void CommitMerge(string repoPath, string message);
    /// <summary>The author (committer) of the incoming commit MERGE_HEAD, resolved from the
    /// local object store — attributes a resolution to its author without a network call.
    /// Null if not resolvable.</summary>
    string GetIncomingAuthorName(string repoPath);
}
