namespace PelteRa.Intelligence.Core.Model;

/// <summary>
/// The Vulnerability Pool (SSV) discriminator and its restricted-by-default
/// pre-CVE fields. Populated while a canonical finding is a potential finding
/// (docs/engine/08-finding-lifecycle.md states A to B, B to C).
/// See docs/intelligence/15-vulnerability-pool.md.
/// </summary>
public sealed record PotentialInfo(
    bool MachineDerived = false,
    bool RequiresValidation = false,
    Confidentiality Confidentiality = Confidentiality.Internal,
    DateTimeOffset? EmbargoUntil = null,
    ReproductionStatus Reproduction = ReproductionStatus.Unconfirmed,
    string? SuspectedWeakness = null,
    string? ProvisionalSeverity = null,
    string? SupplierInteraction = null,
    CveRequestStatus CveRequest = CveRequestStatus.None,
    DateTimeOffset? DiscoveredUtc = null);
