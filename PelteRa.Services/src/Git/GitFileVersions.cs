using LibGit2Sharp;

namespace PelteRa.Services.Git;

/// <summary>One version of a single file: its text and when it was committed.</summary>
public sealed record FileVersion(string Text, DateTimeOffset CommittedUtc, string Sha7);

/// <summary>Reads a single file's text out of any commit by its short sha,
/// for the timeline diff. Blobs are immutable — no checkout / worktree needed.</summary>
public static class GitFileVersions
{
    /// <summary>
    /// Every distinct version of <paramref name="path"/> reachable from
    /// <paramref name="startSha"/>, oldest first. Empty if the file has no
    /// history here.
    /// </summary>
    public static IReadOnlyList<FileVersion> OldestFirst(string gitRoot, string? startSha, string path)
    {
        var list = new List<FileVersion>();
        try
        {
            if (!Repository.IsValid(gitRoot)) return list;
            using var repo = new Repository(gitRoot);
            // A null startSha means the current HEAD tip; an unknown sha gives an empty list.
            var start = startSha is not null ? repo.Lookup<Commit>(startSha) : repo.Head.Tip;
            if (start is null) return list;

            // Collapse any version whose content was already seen.
            var seen = new HashSet<ObjectId>();
            var filter = new CommitFilter
            {
                IncludeReachableFrom = start,
                SortBy = CommitSortStrategies.Topological | CommitSortStrategies.Reverse
            };
            // Reverse topological order visits parents first, so the first commit holding each
            // blob is kept.
            foreach (var c in repo.Commits.QueryBy(filter)) // Reverse → oldest first
            {
                var entry = c[path];
                // Skips commits where the path is absent or is a directory or submodule.
                if (entry is null || entry.TargetType != TreeEntryTargetType.Blob) continue;
                // Same blob id means identical content; a revert to older text is dropped as
                // already seen.
                if (!seen.Add(entry.Target.Id)) continue;
                var blob = (Blob)entry.Target;
                // Uses committer time, not author time, and the first seven hex digits of the sha.
                list.Add(new FileVersion(blob.GetContentText(), c.Committer.When,
                    c.Sha.Substring(0, 7)));
            }
        }
        catch (Exception ex) when (ex is LibGit2SharpException or IOException or UnauthorizedAccessException)
        {
            // Best-effort; no history is returned.
        }
        return list;
    }
}
