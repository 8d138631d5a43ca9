namespace PelteRa.Services.Git;

/// <summary>
/// Metadata about a single historical commit that touched a given file.
/// </summary>
/// <param name="FilePath">Repository-relative path of the file.</param>
/// <param name="CommitSha">Full 40-character SHA of the commit.</param>
/// <param name="ShortSha">Abbreviated SHA (first 7 characters).</param>
/// <param name="CommitMessage">Short (first-line) commit message.</param>
/// <param name="Author">Commit author name.</param>
/// <param name="Date">Commit timestamp.</param>
public record FileVersionInfo(
	string FilePath,
	string CommitSha,
	string ShortSha,
	string CommitMessage,
	string Author,
	DateTimeOffset Date);
