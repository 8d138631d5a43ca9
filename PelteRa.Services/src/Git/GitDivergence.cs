using LibGit2Sharp;

namespace PelteRa.Services.Git;

/// <summary>How the local branch relates to its upstream remote branch.</summary>
public sealed record GitDivergence(bool HasUpstream, string? Upstream, int Ahead, int Behind)
{
    /// <summary>
    /// Shared value for when there is no upstream; every count is zero and Upstream stays null.
    /// </summary>
    public static readonly GitDivergence None = new(HasUpstream: false, Upstream: null, Ahead: 0, Behind: 0);

    /// <summary>
    /// False without an upstream, even at zero ahead and behind.
    /// </summary>
    public bool IsUpToDate => HasUpstream && Ahead == 0 && Behind == 0;
}
