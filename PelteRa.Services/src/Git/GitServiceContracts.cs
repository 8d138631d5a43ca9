using System.Collections.Generic;
using System.IO;
using System.Linq;
using LibGit2Sharp;
using LibGit2Sharp.Handlers;

namespace PelteRa.Services.Git;

/// <summary>
/// Remote management for a repository: listing, adding, removing, cloning, fetching, pushing and
/// divergence.
/// </summary>
public interface IGitRemoteService
{
    IReadOnlyList<GitRemoteInfo> GetRemotes(string repoPath);
    /// <summary>
    /// Registers a remote name and URL on an existing repository.
    /// </summary>
    void AddRemote(string repoPath, string name, string url);
    /// <summary>Initializes a new **bare** repository at <paramref name="path"/> (the team's reachable rendezvous — a network share or plain folder). It holds no WorkingDirectory.</summary>
    string CreateBareRepository(string path);
    /// <summary>Clones <paramref name="url"/> into <paramref name="targetFolder"/>, the working-copy folder (new, or existing and empty), and returns that new repository's working root. Used by Clone or join a team.</summary>
    string CloneRepository(string url, string targetFolder, CredentialsHandler credentials = null);
    /// <summary>
    /// Removes only the remote entry, by name.
    /// </summary>
    void RemoveRemote(string repoPath, string name);
    /// <summary>Fetches only — safe; this is what powers the Sync pill's divergence count.</summary>
    void Fetch(string repoPath, string remoteName = "origin", CredentialsHandler credentials = null);
    /// <summary>
    /// A null branchName is allowed and is the default.
    /// </summary>
    void Push(string repoPath, string branchName = null, CredentialsHandler credentials = null);
    /// <summary>
    /// How far the local branch and its remote counterpart have drifted apart.
    /// </summary>
    GitDivergence GetDivergence(string repoPath);
}

/// <summary>Commits/pulls/pushes a project so other team members share this state; labels are local only.</summary>
public interface IGitService
{
    /// <summary>
    /// A null filePath is the default; pass a path to narrow the commit.
    /// </summary>
    void Commit(string repoPath, string message, string filePath = null);
    void Pull(string repoPath);
    /// <summary>Restores the recorded content of just these repository-root-relative paths at <paramref name="commitSha"/>, as <b>staged working-copy changes</b> (uncommitted — the user then sees them as pending changes and commits them themselves). This is the safe primitive behind "restore selected documents": it never resets the branch and never touches paths outside the list, so other documents keep their newer versions. File-level only (one document = one .strdoc file).</summary>
    void RestorePaths(string repoPath, string commitSha, System.Collections.Generic.IReadOnlyList<string> relativePaths);
    /// <summary>
    /// Labels stay local, per the summary of IGitService.
    /// </summary>
    void CreateLabel(string repoPath, string labelName);
    /// <summary>A <b>named, message-bearing</b> baseline — an annotated tag with the message/author/timestamp GitHub renders beautifully. Still local-only and still file-free (it is just a label on a commit).</summary>
    void CreateAnnotatedLabel(string repoPath, string tagName, string message);
    IReadOnlyList<string> GetLabels(string repoPath);
    /// <summary>
    /// A null filePath is the default; pass a path to recover just that file.
    /// </summary>
    void RecoverToLabel(string repoPath, string labelName, string filePath = null);
    bool IsRepository(string path);
    /// <summary>Walks up from <paramref name="path"/> to the git working-tree root (the parent folder, not the inner <c>.git</c>) containing it — like <c>git rev-parse --show-toplevel</c>, skipping bare repositories. Returns null when the path is not inside a working-tree repository.</summary>
    string DiscoverRepositoryRoot(string path);
    /// <summary>
    /// Returns a path for the new repository.
    /// </summary>
    string InitRepository(string path);
}

/// <summary>
/// Working-tree status of a single pending change.
/// </summary>
public enum EFileStatus
{
    Added,
    Modified,
    Deleted,
    Renamed,
    TypeChanged
}

/// <summary>Provides raw git status reading for a repository working tree.</summary>
public interface IGitStatusService
{
    IReadOnlyList<PendingChangeInfo> GetPendingChanges(string repoPath);
}
