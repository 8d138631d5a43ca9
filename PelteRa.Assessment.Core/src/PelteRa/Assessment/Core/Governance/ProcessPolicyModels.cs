namespace PelteRa.Assessment.Core.Governance;

/// <summary>The verdict on one candidate signature.</summary>
public sealed record RuleVerdict(bool Ok, string Reason, int Required, int Collected);

/// <summary>
/// KeyId, when present, decides identity over DisplayName in SamePerson.
/// </summary>
public sealed record SignerIdentity(string? UserId, string DisplayName, string? KeyId);
