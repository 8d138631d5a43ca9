using PelteRa.Intelligence.Core.Model;
using PelteRa.Intelligence.Core.Versioning;

namespace PelteRa.Intelligence.Matching;

/// <summary>Combines a version evaluation with a match method's intrinsic confidence to produce a <see cref="ProductMatchCandidate"/>.</summary>
public static class MatchScoring
{
    /// <summary>Evaluates a component version against a finding's affected ranges. Multiple ranges: affected if any is; outside-range or fixed if all ranges agree on it; else unclear.</summary>
    public static VersionCompare Evaluate(string? version, IReadOnlyList<VersionRange> ranges, VersionSchemeRegistry versions)
    {
        if (ranges.Count == 0 || string.IsNullOrWhiteSpace(version))
        {
            // Without a range or a version, nothing can be checked, so the link stays open for
            // review rather than being excluded.
            return VersionCompare.Unknown; // unverified product
        }

        var anyIn = false;
        var anyOut = false;
        var anyFixed = false;
        var sawOther = false;
        foreach (var range in ranges)
        {
            switch (versions.Evaluate(version, range))
            {
                case VersionCompare.InRange: anyIn = true; break;
                case VersionCompare.Below: anyOut = true; break;
                case VersionCompare.Above: anyFixed = true; break;
                default: sawOther = true; break;
            }
        }
        // One affected range is enough. It overrides any other range, including ranges that report
        // fixed or unclear.
        if (anyIn)
        {
            return VersionCompare.InRange;
        }
        if (sawOther)
        {
            return VersionCompare.Unknown;
        }
        // When some ranges say outside and others say fixed, neither exclusion is certain, so the
        // result is treated as unclear.
        if (anyOut && anyFixed)
        {
            return VersionCompare.Unknown;
        }
        return anyFixed ? VersionCompare.Above : VersionCompare.Below;
    }

    /// <summary>Intrinsic per-method confidence; down-weighted when version cannot be confirmed.</summary>
    public static double Confidence(MatchMethod method, VersionCompare version)
    {
        double baseline = method switch
        {
            MatchMethod.ManualConfirmed => 0.99,
            MatchMethod.SupplierAlias => 0.9,
            MatchMethod.PurlVersion => 0.9,
            MatchMethod.CpeVersion => 0.85,
            MatchMethod.VendorPartFirmwareStepping => 0.85,
            MatchMethod.SwidTag => 0.8,
            MatchMethod.FuzzyName => 0.6,
            _ => 0.6,
        };
        return version switch
        {
            VersionCompare.InRange => baseline,
            VersionCompare.Unknown => Math.Round(baseline * 0.55, 2),
            _ => 0.2,
        };
    }

    /// <summary>Builds a candidate with confidence + ambiguity derived from method and version compare.</summary>
    public static ProductMatchCandidate Candidate(ComponentRef c, string findingId, MatchMethod method, IReadOnlyList<string> ids, VersionCompare vr, string rationale) => new()
    {
        FindingId = findingId, ComponentId = c.ComponentId, Method = method, MatchedIdentifiers = ids,
        VersionResult = vr, Confidence = Confidence(method, vr), Ambiguous = vr == VersionCompare.Unknown, Rationale = rationale,
    };
}
