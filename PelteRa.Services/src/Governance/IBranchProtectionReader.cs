using System.Threading;
using System.Threading.Tasks;

namespace PelteRa.Services.Governance;

/// <summary>Reads the branch protection settings a remote host enforces for a branch.</summary>
public interface IBranchProtectionReader
{
    /// <summary>
    /// Call this before ReadAsync to check that this reader can handle the remote URL.
    /// </summary>
    bool Supports(string remoteUrl);

    Task<EnforcementCheck> ReadAsync(string remoteUrl, string branch, string token, CancellationToken cancellation = default);
}
