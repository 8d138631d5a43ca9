using LibGit2Sharp;

namespace PelteRa.Services.Git;

/// <summary>
/// Every failure from the repository layer is rethrown as InvalidOperationException carrying the
/// original as inner exception, so callers only need to catch that one type.
/// </summary>
public class GitHistoryService : IGitHistoryService, IFileHistoryService
{
    public IReadOnlyList<CommitInfo> GetHistory(string repoPath, string? filePath = null, int maxCount = 100)
    {
        try
        {
            using var repo = new Repository(repoPath);

            if (filePath is not null)
            {
                var relativePath = GetRelativePath(repoPath, filePath);
                return QueryByPath(repo, relativePath, maxCount);
            }

            // Without a path, only the first maxCount commits are diffed against their first
            // parent to count files; the filtered path queries below leave FilesChanged at 0.
            return repo.Commits
                .QueryBy(new CommitFilter { IncludeReachableFrom = repo.Head, SortBy = CommitSortStrategies.Time })
                .Take(maxCount)
                .Select(c => ToCommitInfo(c, CountChangedFiles(repo, c)))
                .ToList();
        }
        catch (RepositoryNotFoundException ex)
        {
            throw new InvalidOperationException($"Git repository not found at '{repoPath}'.", ex);
        }
        catch (LibGit2SharpException ex)
        {
            throw new InvalidOperationException($"Failed to retrieve history for '{repoPath}'.", ex);
        }
    }

    public CommitInfo? GetCommit(string repoPath, string commitSha)
    {
        try
        {
            using var repo = new Repository(repoPath);
            var commit = LookupCommit(repo, commitSha);
            return commit is null ? null : ToCommitInfo(commit);
        }
        catch (RepositoryNotFoundException ex)
        {
            throw new InvalidOperationException($"Git repository not found at '{repoPath}'.", ex);
        }
        catch (LibGit2SharpException ex)
        {
            throw new InvalidOperationException($"Failed to retrieve commit '{commitSha}'.", ex);
        }
    }

    public IReadOnlyList<CommitInfo> GetDirectoryHistory(string repoPath, string directoryPath, int maxCount = 100)
    {
        try
        {
            using var repo = new Repository(repoPath);
            var relativePath = GetRelativePath(repoPath, directoryPath);
            return QueryByPath(repo, relativePath, maxCount);
        }
        catch (RepositoryNotFoundException ex)
        {
            throw new InvalidOperationException($"Git repository not found at '{repoPath}'.", ex);
        }
        catch (LibGit2SharpException ex)
        {
            throw new InvalidOperationException($"Failed to retrieve directory history for '{directoryPath}'.", ex);
        }
    }

    public IReadOnlyList<ChangedFileInfo> GetChangedFiles(string repoPath, string commitSha)
    {
        try
        {
            using var repo = new Repository(repoPath);
            var commit = LookupCommit(repo, commitSha)
                ?? throw new InvalidOperationException($"Commit '{commitSha}' not found.");

            var parent = commit.Parents.FirstOrDefault();
            // A root commit has no parent, so the null tree makes every file in it show as Added.
            // Merges are compared with the first parent only.
            return repo.Diff.Compare<TreeChanges>(parent?.Tree, commit.Tree)
                .Select(change => new ChangedFileInfo(change.Path, MapChangeKind(change.Status),
                                                      change.Status == ChangeKind.Renamed ? change.OldPath : null))
                .ToList();
        }
        catch (InvalidOperationException)
        {
            throw;
        }
        catch (RepositoryNotFoundException ex)
        {
            throw new InvalidOperationException($"Git repository not found at '{repoPath}'.", ex);
        }
        catch (LibGit2SharpException ex)
        {
            throw new InvalidOperationException($"Failed to retrieve changed files for commit '{commitSha}'.", ex);
        }
    }

    public IReadOnlyList<(string Name, string CommitSha)> GetTags(string repoPath)
    {
        try
        {
            using var repo = new Repository(repoPath);
            // Tags whose peeled target is a tree or blob are dropped, so every returned SHA names
            // a commit. Annotated tags report the commit they point at, not the tag object.
            return repo.Tags
                .Where(t => t.PeeledTarget is Commit)
                .Select(t => (t.FriendlyName, ((Commit)t.PeeledTarget).Sha))
                .ToList();
        }
        catch (RepositoryNotFoundException ex)
        {
            throw new InvalidOperationException($"Git repository not found at '{repoPath}'.", ex);
        }
        catch (LibGit2SharpException ex)
        {
            throw new InvalidOperationException($"Failed to retrieve tags for '{repoPath}'.", ex);
        }
    }

    public IReadOnlyList<FileVersionInfo> GetFileHistory(string repoPath, string filePath, int maxCount = 50)
    {
        try
        {
            using var repo = new Repository(repoPath);
            var relativePath = GetRelativePath(repoPath, filePath);

            return CommitsTouching(repo, relativePath, maxCount, requireExisting: true)
                .Select(commit => ToFileVersionInfo(commit, relativePath))
                .ToList();
        }
        catch (RepositoryNotFoundException ex)
        {
            throw new InvalidOperationException($"Git repository not found at '{repoPath}'.", ex);
        }
        catch (LibGit2SharpException ex)
        {
            throw new InvalidOperationException($"Failed to retrieve file history for '{filePath}'.", ex);
        }
    }

    public FileVersionInfo? GetFileAtCommit(string repoPath, string filePath, string commitSha)
    {
        try
        {
            using var repo = new Repository(repoPath);
            var commit = LookupCommit(repo, commitSha);
            if (commit is null) return null;

            var relativePath = GetRelativePath(repoPath, filePath);
            // Returns null when the path does not exist in that commit, rather than a version
            // entry for a missing file.
            if (commit[relativePath] is null) return null;

            return ToFileVersionInfo(commit, relativePath);
        }
        catch (RepositoryNotFoundException ex)
        {
            throw new InvalidOperationException($"Git repository not found at '{repoPath}'.", ex);
        }
        catch (LibGit2SharpException ex)
        {
            throw new InvalidOperationException($"Failed to retrieve file at commit '{commitSha}'.", ex);
        }
    }

    public void RestoreFileToCommit(string repoPath, string filePath, string commitSha)
        => throw new NotSupportedException("RestoreFileToCommit is not available in this read-only implementation.");

    public string? GetFileContent(string repoPath, string filePath, string commitSha)
    {
        try
        {
            using var repo = new Repository(repoPath);
            var commit = LookupCommit(repo, commitSha);
            if (commit is null) return null;

            var relativePath = GetRelativePath(repoPath, filePath);
            var entry = commit[relativePath];
            if (entry is null) return null;

            // A path that names a directory (a tree entry) gives null, the same as a missing file.
            if (entry.Target is not Blob blob) return null;

            if (blob.IsBinary)
                throw new InvalidOperationException(
                    $"File '{relativePath}' at commit {commitSha[..7]} is a binary file and cannot be displayed as text.");

            return blob.GetContentText();
        }
        catch (InvalidOperationException)
        {
            throw;
        }
        catch (RepositoryNotFoundException ex)
        {
            throw new InvalidOperationException($"Git repository not found at '{repoPath}'.", ex);
        }
        catch (LibGit2SharpException ex)
        {
            throw new InvalidOperationException($"Failed to retrieve file content at commit '{commitSha}'.", ex);
        }
    }

    public long GetFileSize(string repoPath, string filePath, string commitSha)
    {
        try
        {
            using var repo = new Repository(repoPath);
            var commit = LookupCommit(repo, commitSha);
            // -1 means "no such commit or no file at that path"; a real empty file returns 0.
            if (commit is null) return -1;

            var relativePath = GetRelativePath(repoPath, filePath);
            var entry = commit[relativePath];
            if (entry?.Target is not Blob blob) return -1;

            return blob.Size;
        }
        catch (RepositoryNotFoundException ex)
        {
            throw new InvalidOperationException($"Git repository not found at '{repoPath}'.", ex);
        }
        catch (LibGit2SharpException ex)
        {
            throw new InvalidOperationException($"Failed to retrieve file size at commit '{commitSha}'.", ex);
        }
    }

    /// <summary>Yields commits reachable from HEAD that change <paramref name="relativePath"/>.</summary>
    private static IReadOnlyList<CommitInfo> QueryByPath(Repository repo, string relativePath, int maxCount) =>
        CommitsTouching(repo, relativePath, maxCount, requireExisting: false)
            .Select(commit => ToCommitInfo(commit))
            .ToList();

    /// <summary>
    /// Walks the commit graph (newest first) and yields the commits that change
    /// <paramref name="relativePath"/>. When <paramref name="requireExisting"/> is true, deletions of
    /// the file are ignored (file-history semantics); otherwise they count as history too.
    /// </summary>
    private static IEnumerable<Commit> CommitsTouching(Repository repo, string relativePath, int maxCount, bool requireExisting)
    {
        // Topological order keeps each commit ahead of its parents, so the newest touching commits
        // are the ones counted against maxCount.
        var filter = new CommitFilter { IncludeReachableFrom = repo.Head, SortBy = CommitSortStrategies.Topological | CommitSortStrategies.Time };
        var found = 0;

        foreach (var commit in repo.Commits.QueryBy(filter))
        {
            // maxCount counts matches, not commits walked; a path that rarely changes can mean
            // walking the whole history.
            if (found >= maxCount) break;

            var entry = commit[relativePath];
            var objectId = entry?.Target?.Id;

            // With requireExisting, the commit that deleted the file is skipped, because it has no
            // version to show.
            if (requireExisting && objectId is null) continue; // File doesn't exist at this commit.

            // A commit "touches" the path if its object id for the path differs from every parent
            // (or, for a root commit, if the path exists at all).
            var touches = commit.Parents.Any()
                ? commit.Parents.All(parent => parent[relativePath]?.Target?.Id != objectId)
                : objectId is not null;

            // For a merge, the path must differ from every parent. A merge that only takes one
            // side's version unchanged is not counted.
            if (touches)
            {
                found++;
                yield return commit;
            }
        }
    }

    private static Commit? LookupCommit(Repository repo, string commitSha)
    {
        try
        {
            // Lookup throws on a string it cannot parse as an object id, and the fallback below
            // handles that case. A full SHA that is not found returns null without a throw.
            return repo.Lookup<Commit>(commitSha);
        }
        catch
        {
            // Accept a partial SHA.
            return repo.Commits
                .QueryBy(new CommitFilter { IncludeReachableFrom = repo.Head, SortBy = CommitSortStrategies.Time })
                .FirstOrDefault(c => c.Sha.StartsWith(commitSha, StringComparison.OrdinalIgnoreCase));
        }
    }

    private static CommitInfo ToCommitInfo(Commit commit, int filesChangedCount = 0) => new(
        Sha: commit.Sha,
        ShortSha: commit.Sha[..7],
        Message: commit.MessageShort,
        FullMessage: commit.Message,
        Author: commit.Author.Name,
        AuthorEmail: commit.Author.Email,
        Date: commit.Author.When,
        ParentSha: commit.Parents.FirstOrDefault()?.Sha,
        FilesChangedCount: filesChangedCount);

    private static int CountChangedFiles(Repository repo, Commit commit)
    {
        try
        {
            var parent = commit.Parents.FirstOrDefault();
            return repo.Diff.Compare<TreeChanges>(parent?.Tree, commit.Tree).Count();
        }
        catch (Exception)
        {
            return 0;
        }
    }

    private static FileVersionInfo ToFileVersionInfo(Commit commit, string relativePath) => new(
        FilePath: relativePath,
        CommitSha: commit.Sha,
        ShortSha: commit.Sha[..7],
        CommitMessage: commit.MessageShort,
        Author: commit.Author.Name,
        Date: commit.Author.When);

    private static EChangeType MapChangeKind(ChangeKind kind) => kind switch
    {
        ChangeKind.Added => EChangeType.Added,
        ChangeKind.Deleted => EChangeType.Deleted,
        ChangeKind.Modified => EChangeType.Modified,
        ChangeKind.Renamed => EChangeType.Renamed,
        ChangeKind.Copied => EChangeType.Added,
        ChangeKind.TypeChanged => EChangeType.Modified,
        _ => EChangeType.Modified,
    };

    private static string GetRelativePath(string repoPath, string absoluteFilePath)
    {
        // Relative input is taken as already repo-relative. Backslashes become '/' and leading
        // slashes are removed, since git tree paths use '/' with no leading separator.
        if (!Path.IsPathRooted(absoluteFilePath))
            return absoluteFilePath.Replace('\\', '/').TrimStart('/');

        // The trailing separator makes the Uri a directory, so MakeRelativeUri gives "dir/file"
        // and not "repoName/dir/file".
        var repoRoot = repoPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var repoUri = new Uri(repoRoot);
        var fileUri = new Uri(absoluteFilePath);

        // MakeRelativeUri percent-escapes characters such as spaces, so they are decoded back to
        // the literal path git stores.
        return Uri.UnescapeDataString(repoUri.MakeRelativeUri(fileUri).ToString());
    }
}
