using LibGit2Sharp;

namespace PelteRa.Services.Git;

/// <summary>
/// The repository-local git committer identity PelteRa writes on commits, and the repository-local
/// configuration for signing its own commits.
/// </summary>
public static class GitIdentity
{
    /// <summary>
    /// Sets <c>user.name</c>/<c>user.email</c> on the repository at <paramref name="repoRoot"/> at the
    /// LOCAL scope when they are unset, so a commit always has an explicit attributable committer.
    /// <paramref name="displayName"/> is required; existing <c>user.name</c> values are left alone.
    /// </summary>
    /// <returns>True when it wrote anything.</returns>
    public static bool EnsureConfigured(string repoRoot, string? displayName, string? email, string userId)
    {
        // Without a display name nothing is written, even when the email is unset.
        if (string.IsNullOrWhiteSpace(displayName)) return false;

        try
        {
            using var repo = new Repository(repoRoot);
            var wrote = false;

            // Get reads the combined config, so a value set globally or system-wide also counts as
            // set and is not overridden locally.
            if (string.IsNullOrWhiteSpace(repo.Config.Get<string>("user.name")?.Value))
            {
                repo.Config.Set("user.name", displayName.Trim(), ConfigurationLevel.Local);
                wrote = true;
            }

            if (string.IsNullOrWhiteSpace(repo.Config.Get<string>("user.email")?.Value))
            {
                // The email is optional input — fall back to a local bookkeeping address.
                repo.Config.Set("user.email", string.IsNullOrWhiteSpace(email) ? userId + "@peltera.local" : email!.Trim(), ConfigurationLevel.Local);
                wrote = true;
            }

            return wrote;
        }
        catch (Exception ex) when (ex is LibGit2SharpException or IOException or UnauthorizedAccessException)
        {
            // Failing to set the local identity must not break the caller
            // (commits then fall back to the machine's global git identity, if any).
            return false;
        }
    }

    /// <summary>
    /// Makes the repo's own commits cryptographically signed, at the LOCAL (repo) scope only:
    /// <c>gpg.format=ssh</c>, the ssh program pointed at <paramref name="signingProgramPath"/>,
    /// <c>user.signingkey</c> as an inline <c>key::</c> literal, <c>commit.gpgsign=true</c>, and
    /// <c>gpg.ssh.allowedSignersFile</c> pointed at <paramref name="allowedSignersPath"/>.
    /// User-wide git config is never touched.
    /// </summary>
    /// <param name="publicKeyLine">
    /// The "algorithm base64" pair — the public key with any trailing comment already stripped.
    /// </param>
    /// <param name="signingProgramPath">Absolute path to the signing program.</param>
    /// <param name="allowedSignersPath">Absolute path to the allowed-signers file.</param>
    public static void ConfigureSigning(string repoRoot, string publicKeyLine, string signingProgramPath, string allowedSignersPath)
    {
        using var repo = new Repository(repoRoot);
        repo.Config.Set("gpg.format", "ssh", ConfigurationLevel.Local);
        // Forward slashes keep Windows paths usable in git config, where backslashes are escape
        // characters in values.
        repo.Config.Set("gpg.ssh.program", signingProgramPath.Replace('\\', '/'), ConfigurationLevel.Local);
        // The "key::" prefix makes git treat the value as a literal public key rather than a key
        // file path.
        repo.Config.Set("user.signingkey", "key::" + publicKeyLine.Trim(), ConfigurationLevel.Local);
        repo.Config.Set("commit.gpgsign", true, ConfigurationLevel.Local);
        repo.Config.Set("gpg.ssh.allowedSignersFile", allowedSignersPath.Replace('\\', '/'), ConfigurationLevel.Local);
    }

    /// <summary>True when the repository is configured to sign its own commits.</summary>
    public static bool IsSigningConfigured(string repoRoot)
    {
        try
        {
            using var repo = new Repository(repoRoot);
            // The allowed-signers file and signing key are not checked. Format, gpgsign and
            // program are enough to report signing as configured.
            return string.Equals(repo.Config.Get<string>("gpg.format")?.Value, "ssh", StringComparison.OrdinalIgnoreCase)
                   && (repo.Config.Get<bool>("commit.gpgsign")?.Value ?? false)
                   && !string.IsNullOrEmpty(repo.Config.Get<string>("gpg.ssh.program")?.Value);
        }
        catch (LibGit2SharpException)
        {
            return false;
        }
    }

    /// <summary>Removes the signing config written by <see cref="ConfigureSigning"/>. Harmless if absent.</summary>
    public static void RemoveSigning(string repoRoot)
    {
        using var repo = new Repository(repoRoot);
        // Only the local scope is unset, so signing settings inherited from global config stay in
        // effect.
        foreach (var key in new[] { "gpg.format", "gpg.ssh.program", "user.signingkey", "commit.gpgsign", "gpg.ssh.allowedSignersFile" })
            repo.Config.Unset(key, ConfigurationLevel.Local);
    }
}
