/*
 * Creates Git commits for a caller's selected files through LibGit2Sharp. Each public entry point
 * validates the request, resolves the repository working directory from the project path, and
 * hands off to one shared commit routine. That routine stages the selected files, snapshots the
 * full index as a tree, rebuilds the index from HEAD plus only those files, commits, optionally
 * tags, then restores the snapshot. Library failures come back as InvalidOperationException.
 */
using LibGit2Sharp;

namespace PelteRa.Services.Git;

public class DocumentVersioningService : IDocumentVersioningService
{
public CommitInfo CreateDocumentVersion(string projectPath, string documentPath, VersionRequest request)
{
ValidateRequest(request);
return ExecuteVersionCommit(ResolveRepoPath(projectPath), request);
}

public CommitInfo CreateProjectVersion(string projectPath, VersionRequest request)
{
ValidateRequest(request);
return ExecuteVersionCommit(ResolveRepoPath(projectPath), request);
}

public CommitInfo CreateFolderVersion(string projectPath, string folderPath, VersionRequest request)
{
ValidateRequest(request);
return ExecuteVersionCommit(ResolveRepoPath(projectPath), request);
}

private static void ValidateRequest(VersionRequest request)
{
// Both checks run before any repository is opened, so a bad request never touches the index.
if (string.IsNullOrWhiteSpace(request.Summary))
throw new ArgumentException("Version summary must not be empty.", nameof(request));

if (request.SelectedFiles == null || request.SelectedFiles.Count == 0)
throw new ArgumentException("At least one file must be selected.", nameof(request));
}

private static string ResolveRepoPath(string projectPath)
{
// Discover walks upward from the project path to the Git directory; opening it yields the working
// directory, which the commit and path logic need instead.
var gitDir = Repository.Discover(projectPath);
if (gitDir == null)
throw new InvalidOperationException($"No Git repository found at or above '{projectPath}'.");

using var repo = new Repository(gitDir);
// Trailing separators are trimmed so GetRelativePath can append exactly one.
var workDir = repo.Info.WorkingDirectory?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
if (workDir == null)
throw new InvalidOperationException($"Cannot determine working directory for repository at '{gitDir}'.");

return workDir;
}

private static CommitInfo ExecuteVersionCommit(string repoPath, VersionRequest request)
{
try
{
using var repo = new Repository(repoPath);

// Stage selected files
StageSelectedFiles(repo, repoPath, request.SelectedFiles);

// Keep the full staged state, then commit from an index holding only HEAD plus the selected files;
// a merge in progress commits its whole index, which is the merge's result.
var isolate = repo.Info.CurrentOperation == CurrentOperation.None;
// The snapshot must be taken after the first staging and before the index is replaced, so it holds
// every staged change including the selected files.
var stagedTree = isolate ? repo.ObjectDatabase.CreateTree(repo.Index) : null;
if (isolate)
{
// With no commits yet there is no tip, so the index is emptied; either way, restaging afterwards
// leaves an index that differs from HEAD only by the selected files.
if (repo.Head.Tip == null) repo.Index.Clear(); else repo.Index.Replace(repo.Head.Tip.Tree);
StageSelectedFiles(repo, repoPath, request.SelectedFiles);
}
try
{
// Check if there's anything to commit
var status = repo.RetrieveStatus();
// Only index-side states count; when none match, the throw still runs the finally that restores
// the snapshot.
if (!status.Any(entry => entry.State is FileStatus.ModifiedInIndex
or FileStatus.NewInIndex or FileStatus.TypeChangeInIndex
or FileStatus.RenamedInIndex or FileStatus.DeletedFromIndex))
{
throw new InvalidOperationException("No staged changes to commit. The selected files may not have any modifications.");
}

// Build commit message
var message = BuildCommitMessage(request);

// Get or create author signature
var signature = GetSignature(repo);

// Create signed commit
var commit = SignedCommits.Commit(repo, message, signature, signature);

// Create baseline tag if requested
if (request.CreateBaseline)
{
// The name is "v-", the first seven SHA characters, then local time as yyyyMMdd-HHmmss; ApplyTag
// with just a name tags HEAD, which is now the new commit.
var tagName = $"v-{commit.Sha[..7]}-{DateTimeOffset.Now:yyyyMMdd-HHmmss}";
repo.ApplyTag(tagName);
}

return ToCommitInfo(commit);
}
finally
{
// Other staged changes stay staged and uncommitted.
if (isolate)
{
// Writing persists the restored index to disk, so changes staged outside the selection stay
// staged.
repo.Index.Replace(stagedTree);
repo.Index.Write();
}
}
}
catch (InvalidOperationException)
{
throw;
}
catch (ArgumentException)
{
throw;
}
catch (RepositoryNotFoundException ex)
{
// This catch has to precede the LibGit2SharpException one, because that base type would otherwise
// catch it first.
throw new InvalidOperationException($"Git repository not found at '{repoPath}'.", ex);
}
catch (LibGit2SharpException ex)
{
throw new InvalidOperationException($"Failed to create version commit: {ex.Message}", ex);
}
}

private static void StageSelectedFiles(Repository repo, string repoPath, IReadOnlyList<string> selectedFiles)
{
foreach (var file in selectedFiles)
{
var relativePath = GetRelativePath(repoPath, file);
Commands.Stage(repo, relativePath);
}
}

private static string BuildCommitMessage(VersionRequest request)
{
var sb = new System.Text.StringBuilder();
// A ChangeType of Fix with summary "Typo" gives the header "[FIX] Typo"; each present section
// follows after a blank line.
sb.AppendLine($"[{request.ChangeType.ToString().ToUpperInvariant()}] {request.Summary}");

if (!string.IsNullOrWhiteSpace(request.Motivation))
{
sb.AppendLine();
sb.AppendLine("Motivation:");
sb.AppendLine(request.Motivation);
}

if (!string.IsNullOrWhiteSpace(request.Changes))
{
sb.AppendLine();
sb.AppendLine("Changes:");
sb.AppendLine(request.Changes);
}

if (!string.IsNullOrWhiteSpace(request.Impact))
{
sb.AppendLine();
sb.AppendLine("Impact:");
sb.AppendLine(request.Impact);
}

if (!string.IsNullOrWhiteSpace(request.Reference))
{
sb.AppendLine();
sb.AppendLine("Reference:");
sb.AppendLine(request.Reference);
}

// TrimEnd drops the newline left by the last AppendLine.
return sb.ToString().TrimEnd();
}

private static Signature GetSignature(Repository repo)
{
var config = repo.Config;
// Defaults apply when the repository config has no user identity.
var name = config.Get<string>("user.name")?.Value ?? "PelteRa User";
var email = config.Get<string>("user.email")?.Value ?? "peltera@local";

return new Signature(name, email, DateTimeOffset.Now);
}

private static CommitInfo ToCommitInfo(LibGit2Sharp.Commit commit)
{
return new CommitInfo(
Sha: commit.Sha,
ShortSha: commit.Sha[..7],
Message: commit.MessageShort,
FullMessage: commit.Message,
Author: commit.Author.Name,
AuthorEmail: commit.Author.Email,
Date: commit.Author.When,
ParentSha: commit.Parents.FirstOrDefault()?.Sha);
}

private static string GetRelativePath(string repoPath, string absoluteFilePath)
{
if (!Path.IsPathRooted(absoluteFilePath))
return absoluteFilePath.Replace('/', Path.DirectorySeparatorChar);

// Without the trailing separator MakeRelativeUri would treat the last folder as a file; unescaping
// turns "My%20Doc.md" back into "My Doc.md".
var baseUri = new Uri(repoPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
var fileUri = new Uri(absoluteFilePath);
var relativeUri = baseUri.MakeRelativeUri(fileUri);
return Uri.UnescapeDataString(relativeUri.ToString()).Replace('/', Path.DirectorySeparatorChar);
}
}
