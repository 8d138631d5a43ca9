/*
 * Plain data shapes for git history: a changed file with its change kind and an optional earlier
 * path, and one commit's identifiers, author, date and message.
 */
namespace PelteRa.Services.Git;

public enum EChangeType
{
    Added,
    Modified,
    Deleted,
    Renamed,
    Copied
}

public record ChangedFileInfo(
    string FilePath,
    EChangeType ChangeType,
    string? OldFilePath = null);

public record CommitInfo(
    string Sha,
    string ShortSha,
    string Message,
    string FullMessage,
    string Author,
    string AuthorEmail,
    DateTimeOffset Date,
    string? ParentSha = null,
    int FilesChangedCount = 0);
