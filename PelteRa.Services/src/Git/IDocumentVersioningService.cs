/*
 * Declares the kinds of change a version can be tagged with, and a service that versions one
 * document, a folder or the whole project, each returning commit info.
 */
namespace PelteRa.Services.Git;

public enum EVersionChangeType
{
    Feature,
    Fix,
    Refactor,
    Docs,
    Breaking,
    Maintenance,
    Other
}

public interface IDocumentVersioningService
{
    CommitInfo CreateDocumentVersion(string projectPath, string documentPath, VersionRequest request);
    CommitInfo CreateProjectVersion(string projectPath, VersionRequest request);
    CommitInfo CreateFolderVersion(string projectPath, string folderPath, VersionRequest request);
}
