namespace PelteRa.Services.Git;

/// <summary>A configured remote.</summary>
public sealed record GitRemoteInfo(string Name, string Url);

/// <summary>
/// Describes a single branch, local or remote-tracking.
/// </summary>
/// <param name="Name">Friendly branch name (e.g. <c>origin/main</c>).</param>
/// <param name="IsRemote">True for a remote-tracking branch.</param>
/// <param name="IsCurrent">True if this branch is the current repository head.</param>
/// <param name="Upstream">The tracked remote branch, when set.</param>
public sealed record GitBranchInfo(string Name, bool IsRemote, bool IsCurrent, string? Upstream);
