/*
 * Thin LibGit2Sharp wrappers for reading, creating and switching branches. Each call opens and
 * disposes its own Repository. Creating an existing branch or checking out an unknown one throws
 * InvalidOperationException before anything changes.
 */
using LibGit2Sharp;

namespace PelteRa.Services.Git;

/// <summary>
/// Local- and remote-branch operations against an on-disk working-tree repository.
/// </summary>
public sealed class GitBranchService : IGitBranchService
{
    /// <inheritdoc />
    public string CurrentBranch(string repoPath)
    {
        using var repo = new Repository(repoPath);
        return repo.Head.FriendlyName;
    }

    /// <inheritdoc />
    public IReadOnlyList<GitBranchInfo> GetBranches(string repoPath, bool includeRemote = true)
    {
        using var repo = new Repository(repoPath);
        // With includeRemote false, remote-tracking branches are dropped. Upstream is filled only
        // for branches that track another.
        return repo.Branches
            .Where(b => includeRemote || !b.IsRemote)
            .Select(b => new GitBranchInfo(
                b.FriendlyName,
                b.IsRemote,
                b.IsCurrentRepositoryHead,
                b.IsTracking ? b.TrackedBranch?.FriendlyName : null))
            .ToList();
    }

    /// <inheritdoc />
    public void CreateBranch(string repoPath, string name, bool checkout = true)
    {
        using var repo = new Repository(repoPath);
        if (repo.Branches[name] is not null)
            throw new InvalidOperationException($"A branch named '{name}' already exists.");
        // The new branch starts at the current HEAD commit and is checked out only when requested.
        Branch branch = repo.CreateBranch(name);
        if (checkout)
            Commands.Checkout(repo, branch);
    }

    /// <inheritdoc />
    public void Checkout(string repoPath, string name)
    {
        using var repo = new Repository(repoPath);
        Branch branch = repo.Branches[name] ?? throw new InvalidOperationException($"No branch named '{name}'.");
        Commands.Checkout(repo, branch);
    }
}
