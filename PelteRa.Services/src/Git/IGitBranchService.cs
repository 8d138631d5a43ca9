using System.Collections.Generic;
using LibGit2Sharp;

namespace PelteRa.Services.Git;

public interface IGitBranchService
{
    /// <summary>
    /// Name of the branch currently checked out.
    /// </summary>
    string CurrentBranch(string repoPath);
    IReadOnlyList<GitBranchInfo> GetBranches(string repoPath, bool includeRemote = true);
    /// <summary>Create and check out a new local branch at the current HEAD (the one-click
    /// "start a separate line of work" affordance).</summary>
    void CreateBranch(string repoPath, string name, bool checkout = true);
    /// <summary>
    /// Switches the working tree to the named branch.
    /// </summary>
    void Checkout(string repoPath, string name);
}
