namespace PelteRa.Services.Governance;

/// <summary>
///   Reads a remote with whichever of the repository services supports it:
///   github.com is answered by the GitHub reader, gitlab.com by the GitLab
///   one, dev.azure.com by the Azure DevOps one. Any other service answers
///   that there is nothing to read.
/// </summary>
public sealed class CompositeBranchProtection : IBranchProtectionReader
{
    /// <summary>The readers tried, first supporting reader wins.</summary>
    public static IBranchProtectionReader Default { get; } = new CompositeBranchProtection(
        new GitHubBranchProtection(),
        new GitLabBranchProtection(),
        new AzureDevOpsBranchProtection());

    private readonly IReadOnlyList<IBranchProtectionReader> m_readers;

    /// <summary>
    /// The array is kept as given, so order decides priority, and an empty list supports nothing.
    /// </summary>
    public CompositeBranchProtection(params IBranchProtectionReader[] readers)
        => m_readers = readers;

    public bool Supports(string remoteUrl)
        => m_readers.Any(r => r.Supports(remoteUrl));

    public Task<EnforcementCheck> ReadAsync(string remoteUrl, string branch, string? token,
                                            CancellationToken cancellation = default)
    {
        // Supports runs again here instead of reusing the result from Supports, so two readers
        // that both claim a URL always resolve to the first one listed.
        IBranchProtectionReader? reader = m_readers.FirstOrDefault(r => r.Supports(remoteUrl));
        return reader is not null
            ? reader.ReadAsync(remoteUrl, branch, token, cancellation)
            : Task.FromResult(new EnforcementCheck(false, false, false, false,
                                                   "No read-back exists for this service.", true));
    }
}
