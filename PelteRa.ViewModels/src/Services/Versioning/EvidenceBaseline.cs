using PelteRa.Assessment.Core.Versioning;

namespace PelteRa.ViewModels.Services.Versioning;

/// <summary>
/// The files a baseline was checked against, and what the check said — the evidence a baseline's proof
/// page is rendered from.
/// </summary>
/// <param name="Manifest">The sealed manifest.</param>
/// <param name="Verdict">The verdict on that manifest.</param>
/// <param name="VerifyFailure">Set when verification itself could not run; the verdict is then
/// unavailable.</param>
public sealed record EvidenceBaseline(
	BaselineManifest Manifest,
	IntegrityReport Verdict,
	string? VerifyFailure);
