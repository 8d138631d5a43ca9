/*
 * Finds the findings indexed under the component's CPE base key, keeps from each finding only the
 * CPE affected ranges with that same base, and checks the component version against them via
 * MatchScoring. Each finding that resolves gives one candidate; MatchEngine later drops the ones
 * whose version is Below or Above.
 */
using PelteRa.Intelligence.Core.Indexing;
using PelteRa.Intelligence.Core.Model;
using PelteRa.Intelligence.Core.Versioning;

namespace PelteRa.Intelligence.Matching;

/// <summary>Links a component to findings via its CPE base (version stripped) and verifies the version against affected ranges.</summary>
public sealed class CpeVersionMatcher : IComponentMatcher
{
    public MatchMethod Method => MatchMethod.CpeVersion;

    public IEnumerable<ProductMatchCandidate> Match(ComponentRef c, IFindingLookup lookup, VersionSchemeRegistry versions)
    {
        // When CpeBase returns null the method yields nothing, so a component without a usable CPE
        // contributes no candidates.
        var key = IdentifierKeys.CpeBase(c.Cpe);
        if (key is null)
        {
            yield break;
        }
        // An id listed by the index whose finding can't be fetched is skipped, not reported.
        foreach (var findingId in lookup.FindingIdsByIndex(FindingIndexKind.Cpe, key))
        {
            var finding = lookup.Get(findingId);
            if (finding is null)
            {
                continue;
            }
            // A range whose identifier has no CPE base is compared by its raw identifier,
            // case-insensitively. If no range matches, the list is empty and Evaluate returns
            // Unknown.
            var ranges = finding.AffectedRanges
                .Where(r => string.Equals(r.IdentifierKind, "cpe", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(IdentifierKeys.CpeBase(r.Identifier) ?? r.Identifier, key, StringComparison.OrdinalIgnoreCase))
                .Select(r => r.ToRange()).ToList();
            // Example: InRange keeps the CpeVersion baseline of 0.85; Unknown gives
            // Math.Round(0.85 × 0.55, 2) = 0.47 and marks the candidate Ambiguous.
            var vr = MatchScoring.Evaluate(c.Version, ranges, versions);
            yield return MatchScoring.Candidate(c, findingId, Method, new[] { key },
                vr, $"CPE base '{key}' matched; version '{c.Version ?? "?"}' → {vr}.");
        }
    }
}
