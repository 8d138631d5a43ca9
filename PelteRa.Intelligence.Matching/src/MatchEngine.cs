/*
 * For one component, runs each matcher in list order and discards candidates whose version is
 * known to fall outside the affected ranges. For each finding id it keeps the strongest remaining
 * candidate and returns them by descending confidence, then by method. MatchAll concatenates these
 * per-component lists, so a finding can appear once for each component it links to.
 */
using PelteRa.Intelligence.Core.Model;
using PelteRa.Intelligence.Core.Versioning;

namespace PelteRa.Intelligence.Matching;

/// <summary>Runs all <see cref="IComponentMatcher"/>s over a project's SOUP inventory and returns the strongest ranked candidates.</summary>
public sealed class MatchEngine
{
    private readonly IReadOnlyList<IComponentMatcher> m_matchers;
    private readonly VersionSchemeRegistry m_versions;

    /// <summary>
    /// The default set has no fuzzy or semantic matcher; those need a source and must be passed in
    /// explicitly.
    /// </summary>
    public static IReadOnlyList<IComponentMatcher> DefaultMatchers() => new IComponentMatcher[]
    {
        new SupplierMatcher(), new PurlVersionMatcher(), new CpeVersionMatcher(),
        new PartFirmwareSteppingMatcher(),
    };

    /// <summary>
    /// Null arguments fall back to the default matchers and a new VersionSchemeRegistry.
    /// </summary>
    public MatchEngine(IReadOnlyList<IComponentMatcher>? matchers = null, VersionSchemeRegistry? versions = null)
    {
        m_matchers = matchers ?? DefaultMatchers();
        m_versions = versions ?? new VersionSchemeRegistry();
    }

    /// <summary>Candidate findings for one component — one (best) link per finding, strongest confidence first.</summary>
    public IReadOnlyList<ProductMatchCandidate> Match(ComponentRef component, IFindingLookup lookup)
    {
        var best = new Dictionary<string, ProductMatchCandidate>();
        foreach (var matcher in m_matchers)
        {
            foreach (var candidate in matcher.Match(component, lookup, m_versions))
            {
                // Only Below and Above are dropped. InRange, Unknown and any other result stay as
                // candidates.
                if (candidate.VersionResult is VersionCompare.Below or VersionCompare.Above)
                {
                    continue;
                }
                // Example: a CpeVersion InRange candidate at 0.85 replaces a SupplierAlias Unknown
                // candidate of about 0.5 for the same finding.
                if (!best.TryGetValue(candidate.FindingId, out var existing) || IsStronger(candidate, existing))
                {
                    best[candidate.FindingId] = candidate;
                }
            }
        }
        // The secondary sort uses the MatchMethod enum's numeric order, which keeps
        // equal-confidence results in a stable order.
        return best.Values.OrderByDescending(c => c.Confidence).ThenBy(c => c.Method).ToList();
    }

    /// <summary>Match an entire SOUP inventory; concatenated per-component candidates.</summary>
    public IReadOnlyList<ProductMatchCandidate> MatchAll(IEnumerable<ComponentRef> components, IFindingLookup lookup)
    {
        var all = new List<ProductMatchCandidate>();
        foreach (var c in components)
        {
            all.AddRange(Match(c, lookup));
        }
        return all;
    }

    /// <summary>
    /// Higher confidence wins. On equal confidence the lower enum value wins. On a full tie this
    /// returns false, so the candidate seen first (from the earlier matcher) is kept.
    /// </summary>
    private static bool IsStronger(ProductMatchCandidate a, ProductMatchCandidate b) =>
        a.Confidence > b.Confidence || (a.Confidence == b.Confidence && a.Method < b.Method);
}
