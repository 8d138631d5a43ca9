namespace PelteRa.Intelligence.Matching;

/// <summary>Fuzzy candidate for product-name and semantic matching: a finding's product display name and its product-description text. Insulates the matchers from canonical vs FTS details.</summary>
public readonly record struct FuzzyCandidate(string FindingId, string Name, string Text);
