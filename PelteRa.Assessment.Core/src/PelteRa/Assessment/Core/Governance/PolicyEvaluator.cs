/*
 * Decides whether a user may use a capability at a path at a moment, and words the reason for the
 * user. Decide gathers the user's grants that cover the request; with none it denies, naming the
 * capability's holders and the policy.edit holders to ask, and with some it sets the required tier
 * and compares it with the user's signing tier. GrantCovers is the test every path goes through:
 * the grant is active then, its scope reaches the path past its exclusions, and its expanded
 * capabilities contain the capability or "*". PolicyDecision carries the verdict, the tier
 * measured, the holders and any waiver or delegation id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelteRa.Assessment.Core.Governance;

/// <summary>
/// The allow factories leave Holders empty; the waiver and delegation ones also record a required
/// tier of 0 and fill their own id field.
/// </summary>
public sealed record PolicyDecision(bool Allowed, string Reason, string Capability, int RequiredTier,
    IReadOnlyList<string> Holders, bool WaiverPossible = false, string? WaiverId = null,
    string? DelegationId = null)
{
    public static PolicyDecision AllowUnderDelegation(string capability, string delegationId, string description) =>
        new(true, "Allowed under " + description + ".", capability, 0, Array.Empty<string>(),
            DelegationId: delegationId);

    public static PolicyDecision Allow(string capability, string reason, int requiredTier = 0) =>
        new(true, reason, capability, requiredTier, Array.Empty<string>());

    public static PolicyDecision AllowUnderWaiver(string capability, string waiverId, string description) =>
        new(true, "Allowed under " + description + ".", capability, 0, Array.Empty<string>(), WaiverId: waiverId);
}

/// <summary>
/// Decides whether a person may do something, on a project, in a given place.
/// </summary>
public static class PolicyEvaluator
{
    public static PolicyDecision Decide(ProjectPolicy policy, string userId, PelteRa.Assessment.Core.Versioning.ESigningTier userTier,
        string capability, string? path, DateTimeOffset? atUtc = null)
    {
        // With no policy there is nothing to deny. Governance is additive.
        if (policy == null) return PolicyDecision.Allow(capability, "No policy is set for this project.");

        // One moment is fixed for the whole decision, so every grant check and holder lookup is
        // judged at the same instant.
        var at = atUtc ?? DateTimeOffset.UtcNow;
        var capTitle = Capabilities.TitleOf(capability);
        var scopeText = path is null ? "in this project" : $"for '{path}'";

        // Materialized because it is counted, searched for overrides and described.
        var covering = GrantsCovering(policy, userId, capability, path, at).ToList();
        if (covering.Count == 0)
        {
            var holders = HoldersOf(policy, capability, path, at);
            var who = holders.Count > 0 ? "It is held by " + Join(holders) + "." : "Nobody holds it yet.";
            // The people to ask are those holding policy.edit for the whole project, since the
            // path passed is null.
            var askers = HoldersOf(policy, "policy.edit", null, at);
            var ask = askers.Count > 0 ? " Ask " + Join(askers) + " for access." : string.Empty;

            // The person holds the capability elsewhere in the project, so a waiver can cover this place.
            var heldBefore = path is not null && policy.Grants.Any(g =>
                string.Equals(g.UserId, userId, StringComparison.OrdinalIgnoreCase) &&
                GrantCovers(policy, g, capability, g.Scope ?? path, at));
            // heldBefore tests each of the user's grants at that grant's own scope (the requested
            // path when it has none), so a grant for another place counts; a request with no path
            // never offers a waiver.
            return new PolicyDecision(false,
                $"'{capTitle}' needs to be granted to you {scopeText}. {who}{ask}",
                capability, policy.RequiredTier(capability), holders,
                WaiverPossible: heldBefore);
        }

        // Once any covering grant has an override, the smallest override wins and the policy tier
        // is ignored, even if higher: overrides 4 and 2 with a policy tier of 3 give 2.
        int required = covering.Any(g => g.MinimumTierOverride != null)
            ? covering.Where(g => g.MinimumTierOverride != null).Min(g => g.MinimumTierOverride!.Value)
            : policy.RequiredTier(capability);

        // Compares the numeric value of the signing tier with the required number.
        if ((int)userTier < required)
        {
            // Clamping keeps the cast within 0 to 5, so a required tier of 7 is labelled as 5.
            var needed = (PelteRa.Assessment.Core.Versioning.ESigningTier)Math.Clamp(required, 0, 5);
            return new PolicyDecision(false,
                $"'{capTitle}' {scopeText} requires {PelteRa.Assessment.Core.Versioning.SigningTiers.Label(needed)} or higher; this computer signs at " +
                $"{PelteRa.Assessment.Core.Versioning.SigningTiers.Label(userTier)}. Enroll a stronger key in Help → Signing identity, or ask for a waiver.",
                capability, required, HoldersOf(policy, capability, path, at),
                WaiverPossible: true);
        }

        // The reason lists the distinct wording of every covering grant, and the tier returned is
        // the one just checked.
        return PolicyDecision.Allow(capability, $"Granted {scopeText} ({DescribeGrants(covering)}).", required);
    }

    /// <summary>True when the user holds the capability: at least one active grant expands to it and covers the place.</summary>
    public static bool Holds(ProjectPolicy? policy, string userId, string capability, string? path = null,
        DateTimeOffset? atUtc = null)
    {
        // With no policy everyone holds everything, matching Decide.
        if (policy == null) return true;
        return GrantsCovering(policy, userId, capability, path, atUtc ?? DateTimeOffset.UtcNow).Any();
    }

    /// <summary>The display names of everyone whose grant reaches the capability in that place.</summary>
    public static IReadOnlyList<string> HoldersOf(ProjectPolicy policy, string capability, string? path,
        DateTimeOffset? atUtc = null)
    {
        // A blank display name falls back to the user id; Distinct removes only identical labels,
        // so one person with several grants appears once, while two people sharing a name merge.
        return policy.Grants.Where(g => GrantCovers(policy, g, capability, path, atUtc))
            .Select(g => string.IsNullOrWhiteSpace(g.DisplayName) ? g.UserId : g.DisplayName!)
            .Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>Every capability a grant confers — its direct ones plus everything its roles entail.</summary>
    public static IReadOnlyList<string> Expand(ProjectPolicy policy, PolicyGrant grant) =>
        grant.Roles.SelectMany(policy.CapabilitiesOfRole).Concat(grant.Capabilities)
            .Distinct(StringComparer.Ordinal).ToList();

    /// <summary>
    /// Activity and scope are tested before expansion; a "*" among the expanded capabilities covers
    /// any capability.
    /// </summary>
    public static bool GrantCovers(ProjectPolicy policy, PolicyGrant grant, string capability, string? path,
        DateTimeOffset? atUtc = null)
    {
        if (!grant.IsActiveAt(atUtc ?? DateTimeOffset.UtcNow)) return false;
        if (!ProjectPolicy.ScopeCovers(grant.Scope, grant.Excludes, path)) return false;
        var caps = Expand(policy, grant);
        return caps.Contains(capability, StringComparer.Ordinal) || caps.Contains("*", StringComparer.Ordinal);
    }

    /// <summary>
    /// User ids match case-insensitively, as slots do in PolicyDiff.
    /// </summary>
    private static IEnumerable<PolicyGrant> GrantsCovering(ProjectPolicy policy, string userId, string capability,
        string? path, DateTimeOffset atUtc) =>
        policy.Grants.Where(g => string.Equals(g.UserId, userId, StringComparison.OrdinalIgnoreCase) &&
                                 GrantCovers(policy, g, capability, path, atUtc));

    /// <summary>How a grant is worded: its roles, plus where it reaches and when it starts and expires.</summary>
    public static string DescribeGrant(PolicyGrant g)
    {
        // Unlike PolicyDiff.Rights, this omits direct capabilities and tier overrides; a grant
        // without roles reads "direct grant", and roles [editor] scoped to docs excluding
        // docs/drafts read "editor in docs except docs/drafts".
        var who = g.Roles.Count > 0 ? string.Join(", ", g.Roles) : "direct grant";
        var where = g.Scope is null ? string.Empty : $" in {g.Scope}";
        var except = g.Excludes is { Count: > 0 } ? $" except {string.Join(", ", g.Excludes)}" : string.Empty;
        var window = (g.ValidFrom is { } f ? $" from {f.ToUniversalTime():yyyy-MM-dd}" : string.Empty) +
                     (g.ValidUntil is { } u ? $" until {u.ToUniversalTime():yyyy-MM-dd}" : string.Empty);
        return who + where + except + window;
    }

    /// <summary>
    /// Grants worded the same are shown once, joined by "; ".
    /// </summary>
    private static string DescribeGrants(IEnumerable<PolicyGrant> grants) =>
        string.Join("; ", grants.Select(DescribeGrant).Distinct(StringComparer.Ordinal));

    /// <summary>
    /// ["A", "B", "C"] gives "A, B and C"; one name gives itself and none gives an empty string.
    /// </summary>
    private static string Join(IReadOnlyList<string> names) =>
        names.Count > 1 ? string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1] : string.Join("", names);
}
