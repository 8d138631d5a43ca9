using LibGit2Sharp;
using LibGit2Sharp.Handlers;

namespace PelteRa.Services.Git;

/// <summary>
/// Keeps this working copy in step with its upstream branch on the server:
/// fetches the server's changes, merges them into the current branch and
/// shares local commits back. When the merge leaves conflicts, the affected
/// paths are reported and nothing is pushed, so the user can resolve each
/// file, commit the merge or abort it.
/// </summary>
public sealed class GitSyncService : IGitSyncService
{
    //*************************************************************************
    // public methods
    //*************************************************************************

    public GitDivergence GetStatus(string repoPath)
        => m_remote.GetDivergence(repoPath);

    public SyncResult Sync(
        string                        repoPath,
        bool                          push        = true,
        CredentialsHandler?           credentials = null)
    {
        using var repo = new Repository(repoPath);

        // Without any remote there is nothing to fetch or push, so this returns before touching
        // branches.
        if (!repo.Network.Remotes.Any())
        {
            return new SyncResult(SyncOutcome.NoRemote, 0, 0, Array.Empty<string>(), "No server configured.");
        }

        var branch = repo.Head;

        // A branch nobody has ever published has no upstream yet, so there is
        // nothing to pull. Publishing it also sets it up as the upstream.
        if (branch.TrackedBranch is null)
        {
            if (!push)
            {
                return new SyncResult(SyncOutcome.NoUpstream, 0, 0, Array.Empty<string>(), "This working copy has no upstream on the server yet.");
            }
            try
            {
                // Prefers a remote named "origin" and otherwise takes the first configured one.
                var remote = repo.Network.Remotes["origin"] ?? repo.Network.Remotes.First();
                repo.Network.Push(remote, $"{branch.CanonicalName}:{branch.CanonicalName}",
                    new PushOptions { CredentialsProvider = credentials });
                // The upstream is recorded only after the push succeeds, so a failed publish
                // leaves the branch still without one and the next sync tries again.
                repo.Branches.Update(branch, b =>
                {
                    b.Remote        = remote.Name;
                    b.UpstreamBranch = branch.CanonicalName;
                });
                return new SyncResult(SyncOutcome.Pushed, 0, 0, Array.Empty<string>(), "Published this branch to the server.");
            }
            catch (Exception ex)
            {
                return new SyncResult(SyncOutcome.Error, 0, 0, Array.Empty<string>(), "Could not publish: " + ex.Message);
            }
        }

        var remoteName = branch.RemoteName ?? "origin";

        // Get what the server has, but do not apply it yet — applying it is the
        // merge below.
        try
        {
            var remote = repo.Network.Remotes[remoteName];
            // Uses the remote's own fetch refspecs so remote-tracking branches update exactly as a
            // command-line fetch would.
            Commands.Fetch(repo, remote.Name, remote.FetchRefSpecs.Select(s => s.Specification),
                new FetchOptions { CredentialsProvider = credentials }, logMessage: null);
        }
        catch (Exception ex)
        {
            return new SyncResult(SyncOutcome.Error, 0, 0, Array.Empty<string>(), "Could not get updates: " + ex.Message);
        }

        // Re-read the tracking graph now that the fetch has moved the remote
        // branch, since the one captured above is from before it.
        branch = repo.Branches[branch.FriendlyName] ?? repo.Head;
        var behind = branch.TrackingDetails.BehindBy ?? 0;
        var ahead  = branch.TrackingDetails.AheadBy  ?? 0;

        var pulled = false;

        // Only a branch that is behind is merged; a branch only ahead goes straight to push.
        if (behind > 0)
        {
            var merge = repo.Merge(branch.TrackedBranch!, GitSignatures.For(repo), new MergeOptions
            {
                FileConflictStrategy = CheckoutFileConflictStrategy.Ours
            });

            if (merge.Status == MergeStatus.Conflicts)
            {
                // Left as the merge left it. Nothing is committed yet and the
                // remote has not been changed, so nothing can be half-applied.
                var paths = repo.Index.Conflicts
                    .Select(c => (c.Ours ?? c.Theirs ?? c.Ancestor).Path)
                    .Distinct()
                    .ToList();

                return new SyncResult(
                    SyncOutcome.Conflicts, ahead, behind, paths,
                    $"{paths.Count} file(s) need your attention before sharing.");
            }

            pulled = true;
            // The merge commit, once there is one, is ours to share too.
            ahead = branch.TrackingDetails.AheadBy ?? ahead;
        }

        var pushed = false;

        // Share when there is something to share, including the merge we just
        // made: it is a commit of ours and the server should have it.
        if (push && ahead > 0)
        {
            try
            {
                var remote = repo.Network.Remotes[remoteName];
                repo.Network.Push(remote, $"{branch.CanonicalName}:{branch.UpstreamBranchCanonicalName ?? branch.CanonicalName}",
                    new PushOptions { CredentialsProvider = credentials });
                pushed = true;
            }
            catch (Exception ex)
            {
                // On push failure the merge, if any, is already committed locally; only sharing
                // failed, so counts are still returned.
                return new SyncResult(SyncOutcome.Error, ahead, behind, Array.Empty<string>(), "Could not share: " + ex.Message);
            }
        }

        var outcome = (pulled, pushed) switch
        {
            (true,  true)  => SyncOutcome.PulledAndPushed,
            (true,  false) => SyncOutcome.Pulled,
            (false, true)  => SyncOutcome.Pushed,
            _              => SyncOutcome.UpToDate
        };

        return new SyncResult(outcome, ahead, behind, Array.Empty<string>(), Describe(outcome, pulled, pushed));
    }

    public IReadOnlyList<string> GetConflictedPaths(string repoPath)
    {
        using var repo = new Repository(repoPath);
        return repo.Index.Conflicts
            .Select(c => (c.Ours ?? c.Theirs ?? c.Ancestor).Path)
            .Distinct()
            .ToList();
    }

    public ConflictVersions GetConflictVersions(string repoPath, string relativePath)
    {
        using var repo = new Repository(repoPath);
        // Paths are matched as the index stores them, with forward slashes.
        var conflict = repo.Index.Conflicts[relativePath];
        if (conflict is null)
        {
            // All-null versions mean no conflict is recorded at this path.
            return new ConflictVersions(null, null, null);
        }

        static string? ReadBlob(IndexEntry? entry, Repository repo)
            => entry is null ? null : repo.Lookup<Blob>(entry.Id)?.GetContentText();

        return new ConflictVersions(
            ReadBlob(conflict.Ancestor, repo),
            ReadBlob(conflict.Ours,     repo),
            ReadBlob(conflict.Theirs,   repo));
    }

    public void StageResolvedSide(string repoPath, string relativePath, bool keepOurs)
    {
        using var repo     = new Repository(repoPath);
        var       conflict = repo.Index.Conflicts[relativePath];
        if (conflict is null)
        {
            return;
        }

        var chosen      = keepOurs ? conflict.Ours : conflict.Theirs;
        var absolutePath = Path.Combine(repoPath, relativePath.Replace('/', Path.DirectorySeparatorChar));

        // A missing side means that side deleted the file, so keeping it removes the file from
        // disk and the index.
        if (chosen is null)
        {
            if (File.Exists(absolutePath))
                File.Delete(absolutePath);

            Commands.Remove(repo, relativePath);
            return;
        }

        var blob = repo.Lookup<Blob>(chosen.Id)!;
        using (var source = blob.GetContentStream())
        using (var target = File.Create(absolutePath))
        {
            // The blob stream is copied byte for byte, so the chosen side's encoding and line
            // endings are kept exactly.
            source.CopyTo(target);
        }

        // Staging the resolved file clears its conflict entry from the index.
        Commands.Stage(repo, relativePath);
    }

    public void StageResolved(string repoPath, string relativePath, string mergedContent)
    {
        var absolutePath = Path.Combine(repoPath, relativePath.Replace('/', Path.DirectorySeparatorChar));
        // WriteAllText writes UTF-8 with no byte-order mark, whatever the file's original encoding
        // was.
        File.WriteAllText(absolutePath, mergedContent);

        using var repo = new Repository(repoPath);
        Commands.Stage(repo, relativePath);
    }

    public void AbortMerge(string repoPath)
    {
        using var repo = new Repository(repoPath);

        // Back to what this working copy had before the pull-down, which is
        // exactly what "abort" means the engineer is being offered.
        repo.Reset(ResetMode.Hard, repo.Head.Tip);

        var mergeHead = repo.Refs["MERGE_HEAD"];
        if (mergeHead is not null)
        {
            // MERGE_HEAD is removed after the reset so the repository no longer appears to be
            // mid-merge.
            repo.Refs.Remove(mergeHead);
        }
    }

    public void CommitMerge(string repoPath, string message)
    {
        using var repo      = new Repository(repoPath);
        var       signature = GitSignatures.For(repo);
        // Commits whatever is staged; with the merge still pending the commit takes MERGE_HEAD as
        // a second parent, so all conflicts must be staged first.
        SignedCommits.Commit(repo, message, signature, signature);
    }

    public string? GetIncomingAuthorName(string repoPath)
    {
        try
        {
            using var repo = new Repository(repoPath);
            // The incoming side is the commit in MERGE_HEAD; with no merge in progress there is no
            // author to show.
            var incoming = repo.Refs["MERGE_HEAD"]?.ResolveToDirectReference() is { } head
                ? repo.Lookup<Commit>(head.TargetIdentifier)
                : null;

            var name = incoming?.Author?.Name;
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }
        catch
        {
            return null;
        }
    }

    // +========================================================================
    // private
    // +========================================================================

    private static string Describe(SyncOutcome outcome, bool pulled, bool pushed)
        => outcome switch
        {
            SyncOutcome.PulledAndPushed => "Got updates and shared your changes.",
            SyncOutcome.Pulled          => "Got the latest updates.",
            SyncOutcome.Pushed          => "Shared your changes.",
            _                           => "Already up to date."
        };

    private readonly GitRemoteService m_remote = new();
}
