using LibGit2Sharp;

namespace PelteRa.Services.Git;

/// <summary>
/// LibGit2Sharp adapter implementing IGitStatusService.
/// Translates LibGit2Sharp types into application-owned types,
/// keeping LibGit2Sharp as an infrastructure detail.
/// </summary>
public class GitStatusService : IGitStatusService
{
    public IReadOnlyList<PendingChangeInfo> GetPendingChanges(string repoPath)
    {
        try
        {
            using var repo = new Repository(repoPath);
            var status = repo.RetrieveStatus(new StatusOptions
            {
                IncludeUntracked = true,
                RecurseUntrackedDirs = true
            });

            var results = new List<PendingChangeInfo>();

            // With untracked included and recursed, each new file in a new folder appears as its
            // own entry rather than as the folder.
            foreach (var entry in status)
            {
                var mapped = MapFileStatus(entry.State);
                // Ignored and unchanged entries map to null and are left out, so an empty list
                // means a clean working copy.
                if (mapped is null) continue;

                // The timestamp lookup never throws, so a single unreadable file cannot fail the
                // whole listing.
                var lastModified = GetLastModified(repoPath, entry.FilePath, mapped.Value);
                results.Add(new PendingChangeInfo(entry.FilePath, mapped.Value, lastModified));
            }

            return results;
        }
        catch (RepositoryNotFoundException ex)
        {
            throw new InvalidOperationException(
                $"Git repository not found at '{repoPath}'.", ex);
        }
        catch (LibGit2SharpException ex)
        {
            throw new InvalidOperationException(
                $"Failed to retrieve pending changes for '{repoPath}'.", ex);
        }
    }

    // +========================================================================
    // private methods
    // +========================================================================

    /// <summary>
    /// Maps LibGit2Sharp's FileStatus flags to the application-owned EFileStatus.
    /// Returns null for unmodified files that should not be reported.
    /// </summary>
    private static EFileStatus? MapFileStatus(FileStatus state)
    {
        // Order matters — the first matching category wins
        if (state.HasFlag(FileStatus.NewInIndex) || state.HasFlag(FileStatus.NewInWorkdir))
            return EFileStatus.Added;

        // A file can carry index and workdir flags at once; a file staged as new and then deleted
        // from disk still reports Added because that test runs first.
        if (state.HasFlag(FileStatus.DeletedFromIndex) || state.HasFlag(FileStatus.DeletedFromWorkdir))
            return EFileStatus.Deleted;

        if (state.HasFlag(FileStatus.RenamedInIndex) || state.HasFlag(FileStatus.RenamedInWorkdir))
            return EFileStatus.Renamed;

        if (state.HasFlag(FileStatus.TypeChangeInIndex) || state.HasFlag(FileStatus.TypeChangeInWorkdir))
            return EFileStatus.TypeChanged;

        if (state.HasFlag(FileStatus.ModifiedInIndex) || state.HasFlag(FileStatus.ModifiedInWorkdir))
            return EFileStatus.Modified;

        if (state.HasFlag(FileStatus.Conflicted))
            return EFileStatus.Modified;

        // Unchanged or ignored — not reported
        return null;
    }

    /// <summary>
    /// Retrieves the last modification time for a file in the working directory.
    /// Returns null for deleted files or if the file cannot be read.
    /// </summary>
    private static DateTimeOffset? GetLastModified(
        string repoPath,
        string relativePath,
        EFileStatus status)
    {
        // Deleted files don't exist — no timestamp available
        if (status == EFileStatus.Deleted)
            return null;

        try
        {
            // Git reports paths with forward slashes; converting keeps Path.Combine producing one
            // consistent separator on Windows.
            var absolutePath = Path.Combine(
                repoPath,
                relativePath.Replace('/', Path.DirectorySeparatorChar));

            if (File.Exists(absolutePath))
                return new DateTimeOffset(File.GetLastWriteTime(absolutePath));
        }
        catch (Exception)
        {
            // Last modified is informational — failure to read it
            // should not prevent the status result from being returned
        }

        return null;
    }
}
