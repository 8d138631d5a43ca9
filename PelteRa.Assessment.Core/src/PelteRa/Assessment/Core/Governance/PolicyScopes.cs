using System;
using System.Collections.Generic;
using System.Linq;

namespace PelteRa.Assessment.Core.Governance;

/// <summary>
/// Read-only views over a project policy's grants: per-person summaries and the grants a folder
/// move should re-issue.
/// </summary>
public static class PolicyScopes
{
    // Every right the grant confers, as one line.
    public static string Rights(PolicyGrant g)
    {
        var parts = new List<string>();
        if (g.Roles.Count > 0) parts.Add(string.Join(", ", g.Roles));
        if (g.Capabilities.Count > 0)
            parts.Add("direct: " + string.Join(", ", g.Capabilities.Select(Capabilities.TitleOf)));
        var text = parts.Count == 0 ? "nothing" : string.Join(" + ", parts);
        if (g.MinimumTierOverride is { } tier) text += $" (min. tier {tier})";
        return text;
    }

    // One row per person, rolled up from their grants, ordered by display name.
    public static IReadOnlyList<GrantsSummaryRow> Summary(ProjectPolicy policy)
    {
        var rows = new List<GrantsSummaryRow>();
        // Grants are grouped case-insensitively by user id, so "Ana" and "ana" roll up into one
        // row.
        foreach (var grants in policy.Grants.GroupBy(g => g.UserId, StringComparer.OrdinalIgnoreCase))
        {
            // The first non-blank display name among the person's grants wins; with none, the user
            // id stands in.
            var name = grants.Select(g => g.DisplayName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n))
                       ?? grants.Key;
            var project = string.Join("; ", grants.Where(g => g.Scope == null).Select(Rights));
            var folders = string.Join("; ", grants.Where(g => g.Scope != null)
                .OrderBy(g => g.Scope, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.Scope + ": " + Rights(g) +
                    (g.Excludes is { Count: > 0 } ? " except " + string.Join(", ", g.Excludes) : string.Empty)));
            // An empty side shows a dash rather than a blank cell.
            rows.Add(new GrantsSummaryRow(grants.Key, name, project.Length == 0 ? "—" : project,
                folders.Length == 0 ? "—" : folders));
        }
        return rows.OrderBy(r => r.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    // Every grant scoped to the moved folder or below it is re-issued at the new location —
    // the same people, the same rights, pointed at the new files. Grants on other folders
    // are untouched.
    public static IReadOnlyList<PolicyGrant> CopyAssignments(ProjectPolicy policy, string? sourceFolder, string? targetFolder)
    {
        var source = ProjectPolicy.NormalizeScope(sourceFolder);
        var target = ProjectPolicy.NormalizeScope(targetFolder);
        // A missing scope on either side, or a move onto the same folder, copies nothing.
        if (source is null || target is null || source.Equals(target, StringComparison.OrdinalIgnoreCase)) return Array.Empty<PolicyGrant>();

        var copies = new List<PolicyGrant>();
        // Project-wide grants (null scope) never move; only folder grants covered by the source
        // are re-issued.
        foreach (var g in policy.Grants.Where(g => g.Scope is not null && ProjectPolicy.ScopeCovers(source, g.Scope)))
        {
            var copy = g with
            {
                Scope = Move(g.Scope!, source, target),
                Excludes = ProjectPolicy.NormalizeExcludes(g.Excludes?.Select(x => Move(x, source, target)))
            };
            // A re-run must not re-add anything already granted, and each copy is added once.
            if (!copies.Any(e => Same(e, copy)) && !policy.Grants.Any(e => Same(e, copy))) copies.Add(copy);
        }
        return copies;
    }

    /// <summary>
    /// Rewrites the source prefix to the target only at a path-segment boundary. With source "a/b"
    /// and target "x": "a/b" becomes "x", "a/b/c" becomes "x/c", and "a/bc" is left as it is.
    /// </summary>
    private static string Move(string path, string source, string target)
    {
        var p = ProjectPolicy.NormalizeScope(path) ?? string.Empty;
        if (p.Equals(source, StringComparison.OrdinalIgnoreCase)) return target;
        return p.StartsWith(source + "/", StringComparison.OrdinalIgnoreCase) ? target + p[source.Length..] : p;
    }

    // Whether two grants say the same thing — so copying a folder's grants onto a folder
    // that already holds an identical assignment adds nothing.
    private static bool Same(PolicyGrant a, PolicyGrant b) => string.Equals(a.UserId, b.UserId, StringComparison.OrdinalIgnoreCase)
        && string.Equals(a.Scope, b.Scope, StringComparison.OrdinalIgnoreCase)
        && a.Roles.OrderBy(r => r, StringComparer.Ordinal).SequenceEqual(b.Roles.OrderBy(r => r, StringComparer.Ordinal))
        && a.Capabilities.OrderBy(c => c, StringComparer.Ordinal).SequenceEqual(b.Capabilities.OrderBy(c => c, StringComparer.Ordinal))
        && Nullable.Equals(a.MinimumTierOverride, b.MinimumTierOverride)
        && (a.Excludes ?? Array.Empty<string>()).OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .SequenceEqual((b.Excludes ?? Array.Empty<string>()).OrderBy(x => x, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
}
