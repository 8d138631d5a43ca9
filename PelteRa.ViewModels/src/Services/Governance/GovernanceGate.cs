using PelteRa.Assessment.Core.Governance;
using PelteRa.Services.Governance;
using PelteRa.Services.Identity;

namespace PelteRa.ViewModels.Services.Governance;

/// <summary>
/// The single seam every consequential operation asks before it may proceed. The host sets the
/// providers once (startup) — repo root, who is here, and whether governance is on — so call sites
/// stay one line and name no particular project or user.
///
/// The answer it gives differs by kind because the two failure modes differ. <c>Can</c> answers
/// whether a control should be offered at all; <c>Check</c> asks for a consequential change at the
/// point of use, so a person who asked for something is told why it did not happen.
/// </summary>
public static class GovernanceGate
{
    private const string SWITCHED_OFF = "Governance is switched off (Settings → Experimental).";

    /// <summary>The root of the repository keeping the open project's records, or null when none does.</summary>
    public static Func<string?>? RepoRootProvider { get; set; }

    /// <summary>Who is here; when unset, the stored current user.</summary>
    public static Func<ICurrentUser>? UserProvider { get; set; }

    /// <summary>Whether governance is switched on; on when unset.</summary>
    public static Func<bool>? EnabledProvider { get; set; }

    /// <summary>Whether governance is switched on.</summary>
    public static bool IsEnabled => EnabledProvider?.Invoke() ?? true;

    /// <param name="capability">One of the <c>Capability</c> constants.</param>
    /// <param name="projectRelativePath">The document touched, when there is one; omitted for work with no document (a branch, a convention pin).</param>
    /// <remarks>
    /// When governance is off or no records are kept the answer is allow, which is exactly what it
    /// would have been before governance existed.
    /// </remarks>
    public static PolicyDecision Can(string capability, string? projectRelativePath = null)
    {
        // Switched off means allow with the reason recorded, so callers need no separate off-path.
        if (!IsEnabled) return PolicyDecision.Allow(capability, SWITCHED_OFF, 0);
        string? repoRoot = RepoRootProvider?.Invoke();
        // No repository root means no policy to consult, so the answer is allow.
        if (repoRoot is null) return PolicyDecision.Allow(capability, "This project is not keeping records.", 0);
        return s_policy.Can(repoRoot, User(), capability, projectRelativePath);
    }

    /// <summary>
    /// Ask for a consequential change (release, signoff, import, tamper resolution). Allow when
    /// governance is off or no records are kept.
    /// </summary>
    public static PolicyDecision Check(string capability, string? projectRelativePath = null)
    {
        if (!IsEnabled) return PolicyDecision.Allow(capability, SWITCHED_OFF, 0);
        string? repoRoot = RepoRootProvider?.Invoke();
        if (repoRoot is null) return PolicyDecision.Allow(capability, "This project is not keeping records.", 0);
        // Can and Check share the same guards and differ only in which policy call decides.
        return s_policy.Check(repoRoot, User(), capability, projectRelativePath);
    }

    /// <summary>
    /// Read on every call, so a change of user is seen without restarting.
    /// </summary>
    private static ICurrentUser User() => UserProvider?.Invoke() ?? CurrentUser.Load();

    /// <summary>
    /// One shared policy service for all calls; the two nulls are passed through unchanged.
    /// </summary>
    private static readonly ProjectPolicyService s_policy = new ProjectPolicyService(null, null);
}
