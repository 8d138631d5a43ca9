/*
 * Immutable bundle metadata: versions, cache version range, creation time, type, and finding and
 * withdrawn counts.
 */
namespace PelteRa.Intelligence.Distribution;

public sealed record BundleManifest(
    int SchemaVersion,
    string ParserVersion,
    long CacheVersionFrom,
    long CacheVersionTo,
    DateTimeOffset CreatedUtc,
    BundleType Type,
    int FindingCount,
    int WithdrawnCount);
