/*
 * Finds the findings indexed under the component's PURL base, keeps from each finding only the
 * PURL affected ranges sharing that base, and evaluates a version against them through
 * MatchScoring. Every fetched finding yields one candidate, whose confidence falls from the 0.9
 * baseline when the version can't be confirmed.
 */
using PelteRa.Intelligence.Core.Indexing;
using PelteRa.Intelligence.Core.Model;
using PelteRa.Intelligence.Core.Versioning;

namespace PelteRa.Intelligence.Matching;

/// <summary>Links a component to findings via its PURL base (version stripped/from purl) and verifies the version against affected ranges.</summary>
public sealed class PurlVersionMatcher : IComponentMatcher
{
    public MatchMethod Method => MatchMethod.PurlVersion;

    public IEnumerable<ProductMatchCandidate> Match(ComponentRef c, IFindingLookup lookup, VersionSchemeRegistry versions)
    {
        // A null base means the component yields no candidates.
        var key = IdentifierKeys.PurlBase(c.Purl);
        if (key is null)
        {
            yield break;
        }
        // The version embedded in the PURL takes precedence, and c.Version is used only when
        // PurlVersion returns null.
        var version = IdentifierKeys.PurlVersion(c.Purl) ?? c.Version;
        foreach (var findingId in lookup.FindingIdsByIndex(FindingIndexKind.Purl, key))
        {
            var finding = lookup.Get(findingId);
            if (finding is null)
            {
                continue;
            }
            // Ranges are matched by base case-insensitively, falling back to the raw identifier.
            // If nothing matches, Evaluate yields Unknown and the candidate becomes Ambiguous.
            var ranges = finding.AffectedRanges
                .Where(r => string.Equals(r.IdentifierKind, "purl", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(IdentifierKeys.PurlBase(r.Identifier) ?? r.Identifier, key, StringComparison.OrdinalIgnoreCase))
                .Select(r => r.ToRange()).ToList();
            // This evaluates the PURL-derived version, which may differ from c.Version.
            var vr = MatchScoring.Evaluate(version, ranges, versions);
            yield return MatchScoring.Candidate(c, findingId, Method, new[] { key },
                vr, $"PURL '{key}' matched; version '{version ?? "?"}' → {vr}.");
        }
    }
}
