using PelteRa.Assessment.Core.Governance;
using PelteRa.Assessment.Core.Versioning;
using PelteRa.Services.Identity;

namespace PelteRa.Services.Governance;

/// <summary>
/// The policy as read from disk: whether its file exists and reads, and whether its signature holds.
/// </summary>
public sealed record LoadedPolicy(ProjectPolicy? Policy, bool FileExists, bool Readable,
    bool SignatureOk, string SignatureReason);

/// <summary>The policy could not be changed, for a reason a person can read.</summary>
public sealed class PolicyException(string message) : InvalidOperationException(message);
