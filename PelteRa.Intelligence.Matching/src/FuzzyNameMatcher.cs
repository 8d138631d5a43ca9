using PelteRa.Intelligence.Core.Model;

namespace PelteRa.Intelligence.Matching;

/// <summary>Fuzzy name matcher — token-similarity over a candidate source; low confidence, version ambiguous, review-flagged.</summary>
public sealed class FuzzyNameMatcher : FuzzyMatcherBase
{
    public FuzzyNameMatcher(IFuzzyCandidateSource source, double threshold = 0.5) : base(source, threshold) { }
    public override MatchMethod Method => MatchMethod.FuzzyName;
    /// <summary>
    /// Falls back from display name to package name to component id, so there is always some text
    /// to tokenize.
    /// </summary>
    protected override (string, string) Fields(ComponentRef c, FuzzyCandidate cand) => (c.DisplayName ?? c.PackageName ?? c.ComponentId, cand.Name);
}
