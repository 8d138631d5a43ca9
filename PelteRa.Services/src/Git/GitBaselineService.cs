/*
 * Manages baselines as Git tags. It creates annotated tags on the current HEAD commit, lists
 * annotated tags newest first, and resolves a tag name to its commit SHA. Each method opens and
 * disposes its own Repository, so no state carries between calls. A missing repository or other
 * LibGit2Sharp failure is rethrown as InvalidOperationException with the original as inner
 * exception.
 */
using LibGit2Sharp;

namespace PelteRa.Services.Git;

/// <summary>
/// LibGit2Sharp-backed implementation of <see cref="IGitBaselineService"/>.
/// </summary>
public class GitBaselineService : IGitBaselineService
{
    /// <inheritdoc />
    public void CreateAnnotatedBaseline(string repoPath, string tagName, string message)
    {
        // The duplicate-name error leaves through the first catch unchanged, keeping its specific
        // message instead of the generic failure text.
        try
        {
            using var repo = new Repository(repoPath);

            // Reject if a tag with this name already exists.
            if (repo.Tags[tagName] is not null)
                throw new InvalidOperationException($"A tag named '{tagName}' already exists. Choose a different baseline name.");

            var signature = GetSignature(repo);
            // Passing a signature and message creates an annotated tag, which
            // GetAnnotatedBaselines needs to list it.
            repo.ApplyTag(tagName, repo.Head.Tip.Sha, signature, message);
        }
        catch (InvalidOperationException) { throw; }
        catch (RepositoryNotFoundException ex)
        {
            throw new InvalidOperationException($"Git repository not found at '{repoPath}'.", ex);
        }
        catch (LibGit2SharpException ex)
        {
            throw new InvalidOperationException($"Failed to create baseline '{tagName}'.", ex);
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<GitBaselineData> GetAnnotatedBaselines(string repoPath)
    {
        try
        {
            using var repo = new Repository(repoPath);
            var results = new List<GitBaselineData>();

            foreach (var tag in repo.Tags)
            {
                // Lightweight tags are skipped because they carry no tagger or message. Tags whose
                // peeled target is not a commit are skipped too.
                if (!tag.IsAnnotated) continue;

                var annotation = tag.Annotation;
                if (tag.PeeledTarget is not Commit commit) continue;

                results.Add(new GitBaselineData(
                    tag.FriendlyName,
                    commit.Sha,
                    annotation.Tagger.Name,
                    annotation.Tagger.When,
                    annotation.Message ?? string.Empty
                ));
            }

            // Comparing b to a sorts by tagger date descending, so the newest baseline comes
            // first.
            results.Sort((a, b) => b.TaggerDate.CompareTo(a.TaggerDate));
            return results;
        }
        catch (RepositoryNotFoundException ex)
        {
            throw new InvalidOperationException($"Git repository not found at '{repoPath}'.", ex);
        }
        catch (LibGit2SharpException ex)
        {
            throw new InvalidOperationException($"Failed to retrieve baselines for '{repoPath}'.", ex);
        }
    }

    /// <inheritdoc />
    public string? GetBaselineCommitSha(string repoPath, string tagName)
    {
        try
        {
            using var repo = new Repository(repoPath);
            var tag = repo.Tags[tagName];
            // Peeling resolves annotated and lightweight tags alike to their commit; an unknown
            // tag or a non-commit target returns null.
            return tag?.PeeledTarget is Commit commit ? commit.Sha : null;
        }
        catch (RepositoryNotFoundException ex)
        {
            throw new InvalidOperationException($"Git repository not found at '{repoPath}'.", ex);
        }
        catch (LibGit2SharpException ex)
        {
            throw new InvalidOperationException($"Failed to retrieve commit SHA for tag '{tagName}'.", ex);
        }
    }

    /// <summary>
    /// Uses the repository's configured user.name and user.email, falling back to fixed values so
    /// tagging still works when no Git identity is set.
    /// </summary>
    private static Signature GetSignature(Repository repo)
    {
        var config = repo.Config;
        string name = config.Get<string>("user.name")?.Value ?? "PelteRa User";
        string email = config.Get<string>("user.email")?.Value ?? "peltera@local";
        return new Signature(name, email, DateTimeOffset.Now);
    }
}
