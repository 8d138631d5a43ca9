/*
 * Pairs a file path with its EFileStatus and a last-modified time that may be null.
 */
using PelteRa.Assessment.Core;

namespace PelteRa.Services.Git
{
    public record PendingChangeInfo(string FilePath, EFileStatus Status, DateTimeOffset? LastModified);
}
