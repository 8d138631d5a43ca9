/*
 * Wraps LibGit2Sharp operations on a working copy found at a given path: staging and committing,
 * pulling, restoring paths, tagging, listing tags, recovering to a tag, and discovering or
 * initialising repositories. Each public method opens its own Repository and disposes it before
 * returning, so no repository state is kept between calls. Commits, pulls and annotated tags take
 * their identity from GetSignature. File-scoped operations turn absolute paths into repo-relative
 * ones through GetRelativePath. InitRepository writes a .gitignore and makes a first commit, so
 * later calls that read Head.Tip find a commit.
 */
using LibGit2Sharp;
using PelteRa.Services.Git;

namespace PelteRa.Services.Git;

/// <summary>
/// Provides Git version control operations for assessment data using LibGit2Sharp.
/// </summary>
public class GitService : IGitService
{
    //*************************************************************************
    // public methods
    //*************************************************************************

    public void Commit(string repoPath, string message, string? filePath = null)
    {
        using var repo = new Repository(repoPath);

        // With a filePath only that file is staged; otherwise the "*" pathspec stages every
        // changed or new path in the working tree.
        if (filePath is not null)
        {
            // Stage specific file using path relative to repo root
            var relativePath = GetRelativePath(repoPath, filePath);
            Commands.Stage(repo, relativePath);
        }
        else
        {
            Commands.Stage(repo, "*");
        }

        var status = repo.RetrieveStatus();
        // Only index-side changes count here, so edits left unstaged outside filePath still lead
        // to the throw.
        if (!(status.Added.Any() || status.Staged.Any() || status.Removed.Any() || status.RenamedInIndex.Any()))
        {
            throw new InvalidOperationException("No changes to commit.");
        }

        var signature = GetSignature(repo);
        // The same signature serves as both author and committer.
        SignedCommits.Commit(repo, message, signature, signature);
    }

    public void Pull(string repoPath)
    {
        using var repo = new Repository(repoPath);
        var signature = GetSignature(repo);
        var options = new PullOptions
        {
            FetchOptions = new FetchOptions()
        };

        // FetchOptions carries no credentials provider. The signature is used for any merge commit
        // the pull creates.
        Commands.Pull(repo, signature, options);
    }

    public void RestorePaths(string repoPath, string commitSha, IReadOnlyList<string> relativePaths)
    {
        using var repo = new Repository(repoPath);
        // Force overwrites the listed paths with their content at commitSha, discarding local
        // edits to them.
        repo.CheckoutPaths(commitSha, relativePaths, new CheckoutOptions
        {
            CheckoutModifiers = CheckoutModifiers.Force
        });
    }

    public void CreateLabel(string repoPath, string labelName)
    {
        using var repo = new Repository(repoPath);

        if (repo.Tags[labelName] is not null)
        {
            throw new InvalidOperationException($"Label '{labelName}' already exists.");
        }

        // With only a name, ApplyTag makes a lightweight tag on the current HEAD.
        repo.ApplyTag(labelName);
    }

    public void CreateAnnotatedLabel(string repoPath, string tagName, string message)
    {
        using var repo = new Repository(repoPath);

        if (repo.Tags[tagName] is not null)
        {
            throw new InvalidOperationException($"Tag '{tagName}' already exists.");
        }

        var signature = GetSignature(repo);
        // Unlike CreateLabel, this stores the tagger signature and message in an annotated tag
        // object that points at the HEAD commit.
        repo.ApplyTag(tagName, repo.Head.Tip.Sha, signature, message);
    }

    public IReadOnlyList<string> GetLabels(string repoPath)
    {
        using var repo = new Repository(repoPath);

        // Sorting is plain string comparison, not version-aware, so "v2" is listed before "v10".
        return repo.Tags
            .Select(t => t.FriendlyName)
            .OrderByDescending(n => n)
            .ToList();
    }

    public void RecoverToLabel(string repoPath, string labelName, string? filePath = null)
    {
        using var repo = new Repository(repoPath);

        var tag = repo.Tags[labelName]
            ?? throw new InvalidOperationException($"Label '{labelName}' not found.");

        // Resolve tag to the target commit (handles both lightweight and annotated tags)
        var targetCommit = tag.Target as Commit
            ?? (tag.Target as TagAnnotation)?.Target as Commit
            ?? throw new InvalidOperationException($"Label '{labelName}' does not point to a valid commit.");

        // A single-file restore leaves HEAD and every other file untouched.
        if (filePath is not null)
        {
            // Restore only the specific file
            var relativePath = GetRelativePath(repoPath, filePath);
            repo.CheckoutPaths(targetCommit.Sha, [relativePath]);
        }
        else
        {
            // Full checkout — moves HEAD to the target commit
            Commands.Checkout(repo, targetCommit);
        }
    }

    public bool IsRepository(string path)
    {
        // Any LibGit2Sharp failure during discovery counts as "not a repository".
        return DiscoverRepositoryRoot(path) is not null;
    }

    public string? DiscoverRepositoryRoot(string path)
    {
        try
        {
            // Discover searches upward from path, so a subfolder of a working copy still resolves
            // to its root.
            var gitDir = Repository.Discover(path);
            if (gitDir is null) return null;

            using var repo = new Repository(gitDir);
            // WorkingDirectory ends with a separator, so "C:\repo\" becomes "C:\repo". A bare
            // repository has no working directory and yields null.
            return repo.Info.WorkingDirectory?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (LibGit2SharpException)
        {
            return null;
        }
    }

    public string InitRepository(string path)
    {
        if (!Directory.Exists(path))
        {
            throw new DirectoryNotFoundException($"Path does not exist: {path}");
        }

        // IsValid checks path itself, not its parent folders.
        if (Repository.IsValid(path))
        {
            throw new InvalidOperationException($"A Git repository already exists at: {path}");
        }

        // Init returns the .git folder path, while the caller gets back the working directory.
        var repoPath = Repository.Init(path);
        using var repo = new Repository(repoPath);

        // Create a .gitignore to exclude common build artifacts and temp files
        var gitignorePath = Path.Combine(path, ".gitignore");
        // The closing quotes set the indentation that is stripped, and the final blank line ends
        // the file with a newline.
        var gitignoreContent = $"""
            # Build artifacts
            bin/
            obj/
            *.dll
            *.exe
            *.pdb

            # Temporary files
            *.tmp
            *.temp
            *.log
            *.bak
            *.swp
            *~

            # IDE/Editor specific
            .vs/
            .vscode/
            .user/
            *.suo
            *.user
            *.userosscache
            *.sln.docstates

            # OS specific
            Thumbs.db
            .DS_Store

            """;

        File.WriteAllText(gitignorePath, gitignoreContent);

        // Files already in the folder are staged with .gitignore and go into the initial commit.
        Commands.Stage(repo, "*");
        var signature = GetSignature(repo);
        SignedCommits.Commit(repo, "Initial commit", signature, signature);

        return path;
    }

    //*************************************************************************
    // private methods
    //*************************************************************************

    /// <summary>
    /// Reads the git user.name and user.email from git config.
    /// Falls back to "PelteRa User" / "peltera@local" if config is not set.
    /// </summary>
    private static Signature GetSignature(Repository repo)
    {
        var config = repo.Config;
        // An unset key gives a null entry, which selects the fallback.
        var name = config.Get<string>("user.name")?.Value ?? "PelteRa User";
        var email = config.Get<string>("user.email")?.Value ?? "peltera@local";

        return new Signature(name, email, DateTimeOffset.Now);
    }

    /// <summary>
    /// Converts an absolute file path to a path relative to the repository root.
    /// </summary>
    private static string GetRelativePath(string repoPath, string absoluteFilePath)
    {
        // Without the trailing separator, "C:\repo" would act as a file, and "C:\repo\data\x.json"
        // would become "repo/data/x.json" instead of "data/x.json".
        var repoUri = new Uri(repoPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
        var fileUri = new Uri(absoluteFilePath);
        // Unescaping turns "%20" back into spaces, and '/' becomes the platform separator, e.g.
        // "data\x.json" on Windows.
        return Uri.UnescapeDataString(repoUri.MakeRelativeUri(fileUri).ToString())
            .Replace('/', Path.DirectorySeparatorChar);
    }
}
