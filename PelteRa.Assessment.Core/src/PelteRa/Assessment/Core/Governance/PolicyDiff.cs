/*
 * Turns the difference between an old and a new project policy into readable text for approval.
 * Describe compares role names, the capabilities of roles kept on both sides, and each
 * capability's required tier, adding lines in ordinal order. Grants pairs grants by person and
 * normalized scope, so a changed grant reads as one edit rather than a revoke plus an add. A null
 * old policy is treated as empty, so everything in the new one reads as added. Rights, Where and
 * Caps supply the wording the grant messages share.
 */
using PelteRa.Assessment.Core.Governance;
using System;
using System.Collections.Generic;
using System.Linq;
namespace PelteRa.Assessment.Core.Governance;

/// <summary>A plain-language account of what a policy change does, for the dialog where it is approved.</summary>
public static class PolicyDiff
{
    public static IReadOnlyList<string> Describe(ProjectPolicy? before, ProjectPolicy after)
    {
        var lines = new List<string>();
        // A missing old policy becomes an empty one with the new policy's version, so every new
        // role reports as added and each requirement is compared with whatever RequiredTier gives
        // for an empty map.
        var prior = before ?? new ProjectPolicy(after.Version,
            new Dictionary<string, IReadOnlyList<string>>(),
            new Dictionary<string, PolicyRequirement>(), Array.Empty<PolicyGrant>(), null);

        // Ordinal sorting keeps the output order stable whatever the dictionary order; added roles
        // come first, then removed ones, then changes.
        foreach (var r in after.Roles.Keys.Except(prior.Roles.Keys).OrderBy(r => r, StringComparer.Ordinal))
            lines.Add($"role '{r}' added ({Caps(after.Roles[r])})");
        foreach (var r in prior.Roles.Keys.Except(after.Roles.Keys).OrderBy(r => r, StringComparer.Ordinal))
            lines.Add($"role '{r}' removed");

        foreach (var r in prior.Roles.Keys.Intersect(after.Roles.Keys).OrderBy(r => r, StringComparer.Ordinal))
        {
            // Ordinal set differences: a role that had [a, b] and now has [b, c] gained [c] and
            // lost [a]; Except also drops duplicate entries.
            var gained = after.Roles[r].Except(prior.Roles[r], StringComparer.Ordinal).ToList();
            var lost = prior.Roles[r].Except(after.Roles[r], StringComparer.Ordinal).ToList();
            if (gained.Count > 0) lines.Add($"role '{r}' gained " + Caps(gained));
            if (lost.Count > 0) lines.Add($"role '{r}' lost " + Caps(lost));
        }

        // The union covers capabilities whose requirement was added, removed or changed; each side
        // asks its own RequiredTier, so a dropped entry reports whatever that returns for a
        // missing key.
        foreach (var capability in after.Requirements.Keys.Union(prior.Requirements.Keys)
            .OrderBy(c => c, StringComparer.Ordinal))
        {
            var was = prior.RequiredTier(capability); var now = after.RequiredTier(capability);
            if (was != now) lines.Add($"'{Capabilities.TitleOf(capability)}' now requires tier {now} (was {was})");
        }
        return lines;
    }

    /// <summary>Who gained or lost a grant.</summary>
    public static IReadOnlyList<GrantChange> Grants(ProjectPolicy? before, ProjectPolicy after)
    {
        var changes = new List<GrantChange>();
        // With no old policy there are no prior grants, so every new grant is reported as granted.
        var prior = before?.Grants ?? Array.Empty<PolicyGrant>();

        foreach (var g in after.Grants)
        {
            // Only the first prior grant in the same slot is compared, so a second grant in that
            // slot is never diffed against.
            var was = prior.FirstOrDefault(o => SameSlot(o, g));
            if (was is null) changes.Add(new GrantChange(true, g.UserId, g.DisplayName, "granted " + Rights(g) + Where(g)));
            else if (!SameRights(was, g))
                changes.Add(new GrantChange(true, g.UserId, g.DisplayName,
                    $"grant changed to {Rights(g)}{Where(g)} (was {Rights(was)})"));
        }
        // A second pass finds old slots with no match in the new grants; these are the
        // revocations, and they carry false where additions and edits carry true.
        foreach (var o in prior)
            if (!after.Grants.Any(g => SameSlot(o, g)))
                changes.Add(new GrantChange(false, o.UserId, o.DisplayName, "revoked " + Rights(o) + Where(o)));
        return changes;
    }

    /// <summary>One grant slot is a person and a place — not a list of roles or capabilities. Changing
    /// what a person may do in that place is an edit to that grant; treating it as a revocation of one
    /// grant and the addition of another would say a person left and joined the same day.</summary>
    private static bool SameSlot(PolicyGrant a, PolicyGrant b) =>
        string.Equals(a.UserId, b.UserId, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(ProjectPolicy.NormalizeScope(a.Scope), ProjectPolicy.NormalizeScope(b.Scope),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether two grants in the same slot say the same thing — the membership and the bounds.</summary>
    private static bool SameRights(PolicyGrant a, PolicyGrant b) =>
        a.Roles.OrderBy(r => r, StringComparer.Ordinal).SequenceEqual(b.Roles.OrderBy(r => r, StringComparer.Ordinal)) &&
        a.Capabilities.OrderBy(c => c, StringComparer.Ordinal).SequenceEqual(b.Capabilities.OrderBy(c => c, StringComparer.Ordinal)) &&
        a.MinimumTierOverride == b.MinimumTierOverride &&
        a.DisplayName == b.DisplayName &&
        (a.Excludes ?? Array.Empty<string>()).OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .SequenceEqual((b.Excludes ?? Array.Empty<string>()).OrderBy(x => x, StringComparer.OrdinalIgnoreCase),
                StringComparer.OrdinalIgnoreCase) &&
        a.ValidFrom == b.ValidFrom && a.ValidUntil == b.ValidUntil;

    /// <summary>
    /// Example: roles [reviewer], no capabilities, override 3 gives "reviewer + minimum tier 3"; a
    /// grant with none of the three parts reads "nothing".
    /// </summary>
    private static string Rights(PolicyGrant g)
    {
        var parts = new List<string>();
        if (g.Roles.Count > 0) parts.Add(string.Join(", ", g.Roles));
        if (g.Capabilities.Count > 0) parts.Add(Caps(g.Capabilities));
        if (g.MinimumTierOverride is { } t) parts.Add($"minimum tier {t}");
        return parts.Count == 0 ? "nothing" : string.Join(" + ", parts);
    }

    /// <summary>
    /// Every part is optional, so an unscoped, open-ended grant adds nothing; dates are converted
    /// to UTC before formatting, so the printed day does not depend on the stored offset.
    /// </summary>
    private static string Where(PolicyGrant g)
    {
        var scope = g.Scope is null ? string.Empty : $" in {g.Scope}";
        var except = g.Excludes is { Count: > 0 } ? $" except {string.Join(", ", g.Excludes)}" : string.Empty;
        var from = g.ValidFrom is { } f ? $" from {f.ToUniversalTime():yyyy-MM-dd}" : string.Empty;
        var until = g.ValidUntil is { } u ? $" until {u.ToUniversalTime():yyyy-MM-dd}" : string.Empty;
        return scope + except + from + until;
    }

    /// <summary>
    /// Shows each capability by its title rather than its identifier, keeping the given order.
    /// </summary>
    private static string Caps(IEnumerable<string> caps) => string.Join(", ", caps.Select(Capabilities.TitleOf));
}
