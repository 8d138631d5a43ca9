using PelteRa.Intelligence.Core.Versioning;

namespace PelteRa.Intelligence.Core.Model;

/// <summary>
/// One normalised affected range (docs/intelligence/09-affected-ranges.md).
///
/// <para>Bounds are inclusive lower/upper; <see cref="Fixed"/> is exclusive (the
/// first non-vulnerable version). Wildcard ranges are preserved and flagged for
/// enrichment, never recalculated as complete coverage.</para>
/// </summary>
public sealed record AffectedRange(
    string IdentifierKind,
    string Identifier,
    string? Introduced = null,
    string? Fixed = null,
    string? LastAffected = null,
    bool Wildcard = false,
    string Scheme = "generic")
{
    /// <summary>
    /// Only maps names across; range semantics are not checked or recomputed here, so a wildcard
    /// stays a wildcard.
    /// </summary>
    public VersionRange ToRange() => new()
    {
        IntroducedInclusive = Introduced,
        FixedExclusive = Fixed,
        LastAffectedInclusive = LastAffected,
        Wildcard = Wildcard,
        SchemeName = Scheme,
    };
}
