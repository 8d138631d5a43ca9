namespace PelteRa.Services.Governance;

/// <summary>Standalone baseline/attestation record.</summary>
public sealed record BaselineRecord(string Id, string Name, string Scope, DateTimeOffset CreatedUtc, string Author, bool IsSigned, int ApprovalCount, string ManifestSha256, int? RequiredApprovals = null);
