/*
 * Builds a flat, per-file audit trail from repository history. It first groups tag names by the
 * commit SHA they point at, then walks up to MaxCommits commits. Cheap commit-level filters (date,
 * author, message, baseline) run before the changed files are fetched, and file-level filters
 * (change type, file name, directory) run per file. Each surviving file becomes one entry that
 * carries its commit's tag list.
 */
using LibGit2Sharp;
using Utilities.DotNet.Services;

namespace PelteRa.Services.Git;

/// <summary>
/// Primary implementation of <see cref="IGitAuditLogService"/> that correlates
/// Git history with the PelteRa baseline tags.
/// </summary>
internal sealed class GitAuditLogService : AutoRegisteredGlobalService<IGitAuditLogService>, IGitAuditLogService
{
    /// <inheritdoc />
    public IReadOnlyList<GitAuditEntry> GetAuditEntries(string repoPath, GitAuditFilter? filter = null)
    {
        // A null filter becomes a default one: every criterion is unset, so nothing is excluded
        // and at most 200 commits are scanned.
        filter ??= new GitAuditFilter();

        var historyService = new GitHistoryService();
        var tags = historyService.GetTags(repoPath);

        // Map commit SHA → list of tag names pointing at that commit.
        var shaToTags = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        // A commit with several tags collects all their names in one list. Keys compare
        // case-insensitively, so SHAs differing only in letter case land together.
        foreach ((string tagName, string commitSha) in tags)
        {
            if (!shaToTags.TryGetValue(commitSha, out var list))
            {
                list = [];
                shaToTags[commitSha] = list;
            }
            list.Add(tagName);
        }

        // MaxCommits limits the commits scanned, not the entries returned; one commit may yield
        // many entries or none.
        var commits = historyService.GetHistory(repoPath, maxCount: filter.MaxCommits);
        var entries = new List<GitAuditEntry>();

        foreach (CommitInfo commit in commits)
        {
            // Date filter
            if (filter.DateFrom.HasValue && commit.Date < filter.DateFrom.Value)
                continue;
            // Both bounds are inclusive because only strictly earlier or later dates are skipped;
            // a commit dated exactly DateTo is kept.
            if (filter.DateTo.HasValue && commit.Date > filter.DateTo.Value)
                continue;

            // Author filter
            if (!string.IsNullOrEmpty(filter.Author) &&
                !commit.Author.Contains(filter.Author, StringComparison.OrdinalIgnoreCase))
                continue;

            // Reference filter — matches against commit message (commit message acts as reference)
            if (!string.IsNullOrEmpty(filter.Reference) &&
                !commit.FullMessage.Contains(filter.Reference, StringComparison.OrdinalIgnoreCase))
                continue;

            // An untagged commit leaves rawTags null. An empty array is substituted so entries
            // never hold null, and a BaselineName filter then rejects the commit.
            shaToTags.TryGetValue(commit.Sha, out var rawTags);
            IReadOnlyList<string> tagList = (IReadOnlyList<string>?)rawTags?.AsReadOnly() ?? Array.Empty<string>();

            // Baseline name filter
            if (!string.IsNullOrEmpty(filter.BaselineName))
            {
                // Any one matching tag suffices; tags "v1-release" and "rc2" pass a filter of
                // "release".
                if (!tagList.Any(t => t.Contains(filter.BaselineName, StringComparison.OrdinalIgnoreCase)))
                    continue;
            }

            // Changed files are looked up only after every commit-level filter has passed, so
            // rejected commits cost no diff.
            foreach (ChangedFileInfo file in historyService.GetChangedFiles(repoPath, commit.Sha))
            {
                // Change type filter
                if (filter.ChangeType.HasValue && file.ChangeType != filter.ChangeType.Value)
                    continue;

                // Separators are normalised to '/' so Directory filters behave the same on any
                // platform. A file at the repository root gets an empty directory, so any
                // non-empty Directory filter excludes it.
                string dir = Path.GetDirectoryName(file.FilePath)?.Replace('\\', '/') ?? string.Empty;
                string doc = Path.GetFileName(file.FilePath);

                // Document (file name) filter
                if (!string.IsNullOrEmpty(filter.Document) &&
                    !doc.Contains(filter.Document, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Directory filter
                if (!string.IsNullOrEmpty(filter.Directory) &&
                    !dir.Contains(filter.Directory, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Description takes the commit's Message while FullMessage keeps the whole text;
                // every entry from one commit shares the same tag list instance.
                entries.Add(new GitAuditEntry(
                    commit.Sha,
                    commit.ShortSha,
                    commit.Date,
                    commit.Author,
                    file.ChangeType,
                    file.FilePath,
                    dir,
                    commit.Message,
                    commit.FullMessage,
                    tagList
                ));
            }
        }

        // Order follows the commit sequence from GetHistory, then each commit's changed-file
        // order.
        return entries;
    }
}
