/*
 * Runs a full scan of the candidate source and scores the two strings that a subclass picks with
 * Jaccard token similarity. Each candidate scoring at least the threshold is yielded with version
 * Unknown, Ambiguous set and "needs-review" status. The finding lookup and version registry passed
 * in are not used. Because the version is Unknown, MatchEngine keeps these candidates instead of
 * filtering them out.
 */
using PelteRa.Intelligence.Core.Indexing;
using PelteRa.Intelligence.Core.Model;
using PelteRa.Intelligence.Core.Versioning;

namespace PelteRa.Intelligence.Matching;

/// <summary>Shared fuzzy/semantic pipeline — token-similarity scan over a candidate source plus low, review-flagged confidence. Subclasses supply the source fields they score against.</summary>
public abstract class FuzzyMatcherBase : IComponentMatcher
{
    private readonly IFuzzyCandidateSource m_source;
    private readonly double m_threshold;

    protected FuzzyMatcherBase(IFuzzyCandidateSource source, double threshold)
    {
        m_source = source;
        m_threshold = threshold;
    }

    public abstract MatchMethod Method { get; }
    /// <summary>
    /// Returns (component text, candidate text) in that order. The first value becomes the matched
    /// identifier and the rationale's first quote.
    /// </summary>
    protected abstract (string, string) Fields(ComponentRef component, FuzzyCandidate candidate);

    public IEnumerable<ProductMatchCandidate> Match(ComponentRef component, IFindingLookup lookup, VersionSchemeRegistry versions)
    {
        foreach (var cand in m_source.Candidates())
        {
            var (componentText, candText) = Fields(component, cand);
            var score = TextSimilarity.Jaccard(componentText, candText);
            // A score equal to the threshold passes; only strictly lower scores are dropped.
            if (score < m_threshold)
            {
                continue;
            }

            // Confidence maps scores in 0–1 onto 0.3–0.5. For example, a score of 0.6 gives 0.3 +
            // 0.12 = 0.42, below the Unknown-version confidence of most identifier-based matchers.
            yield return new ProductMatchCandidate
            {
                FindingId = cand.FindingId,
                ComponentId = component.ComponentId,
                Method = Method,
                MatchedIdentifiers = new[] { componentText },
                VersionResult = VersionCompare.Unknown,
                Confidence = Math.Round(0.3 + 0.2 * score, 2),
                Ambiguous = true,
                ReviewStatus = "needs-review",
                Rationale = $"{Method} similarity {score:0.00} between '{componentText}' and '{candText}'.",
            };
        }
    }
}
