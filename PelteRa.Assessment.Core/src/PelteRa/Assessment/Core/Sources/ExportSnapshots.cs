using System;

namespace PelteRa.Assessment.Core.Sources;

/// <summary>
/// One recorded observation of a fixed query — where it came from, what it
/// said, when it was recorded, and whether the vendor was identified by
/// <b>stable identifiers</b> rather than by name.
/// </summary>
/// <param name="ManufacturerMatch">True when the source was matched on a <b>stable identifier</b> (CPE / PURL / published-id).</param>
/// <param name="ObservedAt">When the observation was recorded (null = unknown).</param>
public sealed record Observation(string Source, string Value, string? ObservedAt = null, bool ManufacturerMatch = false)
{
    /// <summary>True when the observation came from a human, not a source.</summary>
    public bool IsUser => Source.StartsWith("user:", StringComparison.OrdinalIgnoreCase);

    /// <summary>The source's authority tier; 0 for a human observation.</summary>
    public int Tier => IsUser ? 0 : SourceAuthority.ClassifySource(Source);
}

/// <summary>One source's contribution to a conflict — for the audit.</summary>
/// <param name="ObservedAt">When the observation behind this contribution was recorded (null = unknown).</param>
public sealed record EvidenceItem(
    string Source,
    int Tier,
    string TierName,
    string Value,
    string? ObservedAt,
    bool ManufacturerMatch);
