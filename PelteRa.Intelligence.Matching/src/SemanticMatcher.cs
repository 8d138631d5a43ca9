using PelteRa.Intelligence.Core.Model;

namespace PelteRa.Intelligence.Matching;

/// <summary>Semantic matcher — token-similarity over a candidate source's description text; lower threshold than fuzzy name.</summary>
public sealed class SemanticMatcher : FuzzyMatcherBase
{
    public SemanticMatcher(IFuzzyCandidateSource source, double threshold = 0.35) : base(source, threshold) { }
    public override MatchMethod Method => MatchMethod.Semantic;
    /// <summary>
    /// Concatenation turns a null part into empty text, so a component with only one of these names
    /// still scores on that name alone.
    /// </summary>
    protected override (string, string) Fields(ComponentRef c, FuzzyCandidate cand) => (c.DisplayName + " " + c.PackageName, cand.Text);
}
