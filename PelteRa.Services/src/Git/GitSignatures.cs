using LibGit2Sharp;

namespace PelteRa.Services.Git;

/// <summary>
/// Shared commit authorship: commits take the local Git user
/// when configured, otherwise the PelteRa backup identity.
/// </summary>
internal static class GitSignatures
{
    public static Signature For(Repository repo)
    {
        // Uses the configured value even when blank; falls back only when the key is unset.
        var name = repo.Config.Get<string>("user.name")?.Value ?? "PelteRa User";
        var email = repo.Config.Get<string>("user.email")?.Value ?? "peltera@local";
        // Local time with its offset, taken at call time.
        return new Signature(name, email, DateTimeOffset.Now);
    }
}
