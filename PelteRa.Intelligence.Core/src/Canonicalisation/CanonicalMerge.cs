/*
 * Folds one finding's data into another in place: Merge changes target and only reads src, so
 * calling it once per source builds up a single record. Each field has its own rule. Text and
 * scalar fields are filled only when the target lacks them, and lists are unioned without
 * duplicates. Timestamps keep the earliest or latest, scores and flags keep the stronger value,
 * and the description and EPSS follow whichever side was modified more recently. The helpers below
 * treat null as absent, so a known value always survives against null.
 */
using PelteRa.Intelligence.Core.Model;

namespace PelteRa.Intelligence.Core.Canonicalisation;

/// <summary>
/// Deterministic merge of one candidate / claim into a canonical finding
/// (timestamps earliest/latest, CVSS worst, versions/CPE/PURL union, newest text, CVE primary when present).
/// </summary>
public static class CanonicalMerge
{
    public static void Merge(CanonicalFinding target, CanonicalFinding src)
    {
        // Primary identifier: prefer CVE when ours is missing or non-CVE.
        var currentPrimary = target.PrimaryIdentifier;
        // The primary is replaced when the target has none, or when src carries a CVE and the
        // target does not. For example, a target "GHSA-…" and a src "CVE-…" give the CVE, while
        // two CVEs keep the target's.
        if (currentPrimary is null or "" || (LooksLikeCve(src.PrimaryIdentifier) && !LooksLikeCve(target.PrimaryIdentifier)))
        {
            currentPrimary = src.PrimaryIdentifier;
            // An empty src primary never blanks the target, which matters when both are empty.
            if (currentPrimary is { Length: > 0 })
            {
                target.PrimaryIdentifier = src.PrimaryIdentifier;
            }
        }

        // A CVE primary forces the type to Cve whatever either side says; otherwise a known src
        // type only fills an Unknown one.
        if (LooksLikeCve(target.PrimaryIdentifier))
        {
            target.Type = FindingType.Cve;
        }
        else if (target.Type == FindingType.Unknown && src.Type != FindingType.Unknown)
        {
            target.Type = src.Type;
        }

        if (string.IsNullOrEmpty(target.Title))
        {
            target.Title = src.Title;
        }

        // Take the source text when canonical is empty or the source was modified more recently.
        if (!string.IsNullOrWhiteSpace(src.CanonicalDescription))
        {
            // Both timestamps are still the pre-merge values here, because LastSourceModified is
            // only advanced further down.
            if (string.IsNullOrWhiteSpace(target.CanonicalDescription) || Newer(src.LastSourceModified, target.LastSourceModified))
            {
                target.CanonicalDescription = src.CanonicalDescription;
            }
        }

        UnionInto(target.Cwe, src.Cwe);
        UnionInto(target.AffectedTechnologies, src.AffectedTechnologies);
        UnionInto(target.Cpe, src.Cpe);
        UnionInto(target.Purls, src.Purls);
        UnionInto(target.HardwareIds, src.HardwareIds);
        UnionInto(target.SiliconSteppings, src.SiliconSteppings);
        if (string.IsNullOrEmpty(target.AffectedVersionExpr))
        {
            target.AffectedVersionExpr = src.AffectedVersionExpr;
        }

        // This is captured before Latest overwrites it. After that call the target's timestamp is
        // never older than src's, so comparing against it would make Newer false and EPSS would
        // never update.
        var targetModified = target.LastSourceModified;
        target.Published = Earliest(target.Published, src.Published);
        target.LastSourceModified = Latest(target.LastSourceModified, src.LastSourceModified);
        target.FirstRetrieved = Earliest(target.FirstRetrieved, src.FirstRetrieved);
        target.LastRefreshed = Latest(target.LastRefreshed, src.LastRefreshed);
        target.NextReview = Earliest(target.NextReview, src.NextReview);

        target.CvssWorst = MaxNullable(target.CvssWorst, src.CvssWorst);
        // Score and percentile are replaced together so they describe the same source, and a newer
        // src replaces them even when the target already has values.
        if (src.EpssScore is not null && (target.EpssScore is null || Newer(src.LastSourceModified, targetModified)))
        {
            target.EpssScore = src.EpssScore;
            target.EpssPercentile = src.EpssPercentile;
        }

        // KEV is sticky: a src without it never clears it, and the earliest known added date is
        // kept.
        if (src.Kev)
        {
            target.Kev = true;
            target.KevAdded = Earliest(target.KevAdded, src.KevAdded);
        }

        // Compared by underlying enum value, so the higher-valued state wins and it never moves
        // down.
        if (src.ExploitState > target.ExploitState)
        {
            target.ExploitState = src.ExploitState;
        }

        if (src.KnownPoc)
        {
            target.KnownPoc = true;
        }

        if (string.IsNullOrEmpty(target.KnownRemediation))
        {
            target.KnownRemediation = src.KnownRemediation;
        }

        target.State = StrongerState(target.State, src.State);

        if (src.Confidence > target.Confidence)
        {
            target.Confidence = src.Confidence;
        }

        target.CacheVersion = Math.Max(target.CacheVersion, src.CacheVersion);

        foreach (var alias in src.Aliases)
        {
            // Aliases match on type plus case-insensitive value, so the same value under a
            // different type is kept as a separate alias.
            if (!target.Aliases.Any(a => a.Type == alias.Type && string.Equals(a.Value, alias.Value, StringComparison.OrdinalIgnoreCase)))
            {
                target.Aliases.Add(alias);
            }
        }

        foreach (var claim in src.SourceClaims)
        {
            // A claim is a duplicate only when source, kind and raw object hash all match, so
            // re-ingesting the same raw object adds nothing.
            if (!target.SourceClaims.Any(c => c.SourceId == claim.SourceId && c.Kind == claim.Kind && c.RawObjectHash == claim.RawObjectHash))
            {
                target.SourceClaims.Add(claim);
            }
        }

        foreach (var range in src.AffectedRanges)
        {
            // Relies on the range type's own equality through List.Contains.
            if (!target.AffectedRanges.Contains(range))
            {
                target.AffectedRanges.Add(range);
            }
        }

        // The first non-null Potential wins, and later sources never replace it.
        target.Potential ??= src.Potential;
    }

    internal static bool LooksLikeCve(string? id)
    {
        return id is { Length: > 0 } && id.StartsWith("CVE-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matching is case-insensitive and the target's spelling is kept, so "CWE-79" followed by
    /// "cwe-79" leaves only "CWE-79". Blank entries are dropped.
    /// </summary>
    private static void UnionInto(List<string> target, List<string> src)
    {
        foreach (var s in src)
        {
            if (!string.IsNullOrWhiteSpace(s) && !target.Any(t => string.Equals(t, s, StringComparison.OrdinalIgnoreCase)))
            {
                target.Add(s);
            }
        }
    }

    private static bool Newer(DateTimeOffset? a, DateTimeOffset? b)
    {
        // True only when a is known and either b is unknown or a is strictly later. Equal
        // timestamps count as not newer, so ties keep the target's values.
        return a is not null && (b is null || a > b);
    }

    private static DateTimeOffset? Earliest(DateTimeOffset? a, DateTimeOffset? b)
    {
        if (a is null)
        {
            return b;
        }

        if (b is null)
        {
            return a;
        }

        return a < b ? a : b;
    }

    private static DateTimeOffset? Latest(DateTimeOffset? a, DateTimeOffset? b)
    {
        if (a is null)
        {
            return b;
        }

        if (b is null)
        {
            return a;
        }

        return a > b ? a : b;
    }

    /// <summary>
    /// For example, (null, 7.5) gives 7.5 and (9.8, 7.5) gives 9.8.
    /// </summary>
    private static double? MaxNullable(double? a, double? b)
    {
        if (a is null)
        {
            return b;
        }

        return b is null ? a : Math.Max(a.Value, b.Value);
    }

    /// <summary>
    /// Ranks Rejected 3, Withdrawn 2, Superseded 1 and anything else 0, keeping a on a tie. For
    /// example, Withdrawn against Rejected gives Rejected, so a finding rejected by any source
    /// stays rejected.
    /// </summary>
    private static FindingState StrongerState(FindingState a, FindingState b)
    {
        static int Rank(FindingState s)
        {
            return s switch
            {
                FindingState.Rejected => 3,
                FindingState.Withdrawn => 2,
                FindingState.Superseded => 1,
                _ => 0
            };
        }

        return Rank(a) >= Rank(b) ? a : b;
    }
}
