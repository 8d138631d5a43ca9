using LibGit2Sharp;

namespace PelteRa.Services.Git;

/// <summary>
/// Represents a single entry in the audit log.
/// </summary>
/// <param name="CommitSha">Full SHA of the containing commit.</param>
/// <param name="ShortSha">Short SHA for display.</param>
/// <param name="Timestamp">Commit date.</param>
/// <param name="Author">Author name from the commit.</param>
/// <param name="Action">The type of change applied to the document.</param>
/// <param name="FilePath">Relative path to the changed file.</param>
/// <param name="Directory">The directory portion of the file path.</param>
/// <param name="Description">First line of the commit message.</param>
/// <param name="FullMessage">Full commit message.</param>
/// <param name="BaselineNames">Baseline (tag) names that point to this commit.</param>
public record GitAuditEntry(
    string CommitSha,
    string ShortSha,
    DateTimeOffset Timestamp,
    string Author,
    EChangeType Action,
    string FilePath,
    string Directory,
    string Description,
    string FullMessage,
    IReadOnlyList<string> BaselineNames
);

/// <summary>
/// Contains filtering criteria for querying the audit log.
/// </summary>
public class GitAuditFilter
{
    /// <summary>
    /// Earliest commit date to include (inclusive).
    /// </summary>
    public DateTimeOffset? DateFrom { get; set; }

    /// <summary>
    /// Latest commit date to include (inclusive).
    /// </summary>
    public DateTimeOffset? DateTo { get; set; }

    /// <summary>
    /// Filter by author name (case-insensitive substring match).
    /// </summary>
    public string Author { get; set; }

    /// <summary>
    /// Filter by file/document name (case-insensitive substring match).
    /// </summary>
    public string Document { get; set; }

    /// <summary>
    /// Filter by directory path (case-insensitive substring match).
    /// </summary>
    public string Directory { get; set; }

    /// <summary>
    /// Filter by change type (Added, Deleted, Modified).
    /// </summary>
    public EChangeType? ChangeType { get; set; }

    /// <summary>
    /// Filter by baseline name (case-insensitive substring match).
    /// </summary>
    public string BaselineName { get; set; }

    /// <summary>
    /// Filter by commit message reference (case-insensitive substring match).
    /// </summary>
    public string Reference { get; set; }

    /// <summary>
    /// Maximum number of commits to scan. Default is 200.
    /// </summary>
    public int MaxCommits { get; set; } = 200;
}
