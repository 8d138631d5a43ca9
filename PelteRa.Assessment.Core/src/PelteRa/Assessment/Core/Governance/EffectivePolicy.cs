namespace PelteRa.Assessment.Core.Governance;

/// <summary>One capability and who the project policy resolves to hold it.</summary>
public sealed record EffectiveCapability(CapabilityInfo Capability, IReadOnlyList<EffectiveHolder> Holders,
    int RequiredTier);

/// <summary>A person gaining or losing one capability as a result of a path change.</summary>
public sealed record CoverageChange(string UserId, string DisplayName, string Capability, bool Lost);

/// <summary>Output-layer orchestration of the pure evaluator: a per-person coverage map per subtree, the
/// countdown wording shown before a timed grant lapses, and a coverage diff between two paths. It only
/// orchestrates <see cref="PolicyEvaluator"/> and never modifies the policy.</summary>
public static class EffectivePolicy
{
    /// <summary>How many days before lapsing count as lapsing soon.</summary>
    public const int SOON_DAYS = 14;

    /// <summary>Each assessment capability and who the policy resolves to hold it at a repo-relative
    /// path, with any grant lowering the tier or setting a time limit. Project-wide capabilities are
    /// resolved without a path.</summary>
    public static IReadOnlyList<EffectiveCapability> At(ProjectPolicy policy, string? path, DateTimeOffset? atUtc = null)
    {
        // Taking the clock once keeps every grant in one report judged against the same instant.
        DateTimeOffset now = atUtc ?? DateTimeOffset.UtcNow;
        string normalized = ProjectPolicy.NormalizeScope(path);
        var result = new List<EffectiveCapability>();

        foreach (CapabilityInfo capability in Capabilities.All)
        {
            // A null path makes the evaluator judge a project-wide capability without regard to
            // any folder.
            string? at = capability.ProjectWide ? null : normalized;

            IReadOnlyList<EffectiveHolder> holders = policy.Grants
                .Where(g => PolicyEvaluator.GrantCovers(policy, g, capability.Id, at, now))
                .GroupBy(g => g.UserId, StringComparer.OrdinalIgnoreCase)
                .Select(group =>
                {
                    string userId = group.Key;
                    // The first non-blank display name among the user's grants is used. If every
                    // grant leaves it blank, the user id is shown instead.
                    string displayName = group.Select(g => g.DisplayName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n))
                        ?? group.Key;
                    // Distinct keeps the first occurrence of each description, so identical grant
                    // descriptions collapse into one role entry.
                    List<string> roles = group
                        .Select(g => DescribeCovering(g, now)).Distinct(StringComparer.Ordinal).ToList();
                    // The lowest tier override applies; a time limit applies only when every covering
                    // grant has one, and then runs to the latest of them.
                    int? minimumTier = group.Any(g => g.MinimumTierOverride != null)
                        ? group.Where(g => g.MinimumTierOverride != null).Min(g => g.MinimumTierOverride!.Value)
                        : null;
                    // A holder with one timed grant and one untimed grant has no time limit. Two
                    // grants lapsing in 3 and 10 days give 10.
                    DateTimeOffset? validUntil = group.All(g => g.ValidUntil != null)
                        ? group.Max(g => g.ValidUntil)
                        : null;
                    return new EffectiveHolder(userId, displayName, roles, minimumTier, validUntil);
                })
                .OrderBy(h => h.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            result.Add(new EffectiveCapability(capability, holders, policy.RequiredTier(capability.Id)));
        }
        return result;
    }

    /// <summary>The grant's description, with a countdown appended when the grant times out.</summary>
    public static string DescribeCovering(PolicyGrant g, DateTimeOffset now)
    {
        string desc = PolicyEvaluator.DescribeGrant(g);
        return g.ValidUntil is DateTimeOffset u ? $"{desc} ({Countdown(u, now)})" : desc;
    }

    /// <summary>"lapses in 6 days", "lapses in 3 hours", "lapses within the hour", or
    /// "lapsed": the wording shown before a timed grant lapses.</summary>
    public static string Countdown(DateTimeOffset until, DateTimeOffset now)
    {
        TimeSpan left = until - now;
        // Zero time left counts as lapsed, matching IsLapsingSoon, which needs the deadline to be
        // strictly after now.
        if (left <= TimeSpan.Zero)
        {
            return "lapsed";
        }
        if (left < TimeSpan.FromHours(1))
        {
            return "lapses within the hour";
        }
        if (left < TimeSpan.FromDays(1))
        {
            // Rounding can reach 24. For example, 23.6 hours left shows "lapses in 24 hours"
            // rather than switching to days.
            int hours = (int)Math.Round(left.TotalHours);
            return hours > 1 ? $"lapses in {hours} hours" : "lapses in 1 hour";
        }
        // Days are rounded, not truncated. For example, 1.4 days show "lapses in 1 day" and 1.6
        // days show "lapses in 2 days".
        int days = (int)Math.Round(left.TotalDays);
        return days > 1 ? $"lapses in {days} days" : "lapses in 1 day";
    }

    /// <summary>Whether a valid-until deadline is close enough, within <see cref="SOON_DAYS"/>, to
    /// warn about before it lapses. A lapsed deadline is not warned again: it has already happened.</summary>
    public static bool IsLapsingSoon(DateTimeOffset? lapsesUtc, DateTimeOffset now) =>
        lapsesUtc is DateTimeOffset due && due > now && due - now <= TimeSpan.FromDays(SOON_DAYS);

    /// <summary>The people gained and lost when the folder under review changes, under this one policy,
    /// from the before and after coverage maps, comparing by user id and leaving project-wide
    /// capabilities alone.</summary>
    public static IReadOnlyList<CoverageChange> Compare(ProjectPolicy policy, string? oldPath, string? newPath)
    {
        var changes = new List<CoverageChange>();
        // Both maps are taken without an explicit time, so each call reads the clock separately. A
        // grant lapsing between the two calls could show up as a loss.
        IReadOnlyList<EffectiveCapability> before = At(policy, oldPath);
        IReadOnlyList<EffectiveCapability> after = At(policy, newPath);

        // Indexing before and after by the same position assumes At always returns one entry per
        // capability in the order of Capabilities.All, whatever the path.
        for (int i = 0; i < before.Count; i++)
        {
            // A project-wide capability does not follow the folders.
            if (before[i].Capability.ProjectWide)
            {
                continue;
            }
            string capability = before[i].Capability.Id;
            foreach (EffectiveHolder h in before[i].Holders)
            {
                if (!after[i].Holders.Any(a => string.Equals(a.UserId, h.UserId, StringComparison.OrdinalIgnoreCase)))
                {
                    changes.Add(new CoverageChange(h.UserId, h.DisplayName, capability, Lost: true));
                }
            }
            foreach (EffectiveHolder h in after[i].Holders)
            {
                if (!before[i].Holders.Any(b => string.Equals(b.UserId, h.UserId, StringComparison.OrdinalIgnoreCase)))
                {
                    changes.Add(new CoverageChange(h.UserId, h.DisplayName, capability, Lost: false));
                }
            }
        }
        return changes;
    }

    /// <summary>Plain English for a set of changes, naming the capabilities, losses first:
    /// "B loses QS-5D; A gains ES-1A, QS-1A".</summary>
    public static string Describe(IReadOnlyList<CoverageChange> changes)
    {
        var parts = new List<string>();
        // Ordering by Lost alone puts losses first. OrderBy is stable, so within each half the
        // people keep their first-seen order.
        foreach (var group in changes.GroupBy(c => (c.UserId, c.Lost)).OrderBy(g => g.Key.Lost ? 0 : 1))
        {
            // Each person's display name is taken from their first change in the group.
            string name = group.First().DisplayName;
            // Capabilities keep the order in which Compare produced them, which follows
            // Capabilities.All.
            string caps = string.Join(", ", group.Select(c => Capabilities.TitleOf(c.Capability)));
            parts.Add($"{name} {(group.Key.Lost ? "loses" : "gains")} {caps}");
        }
        return string.Join("; ", parts);
    }
}
