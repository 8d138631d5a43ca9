using System.Collections.Generic;

namespace PelteRa.Assessment.Core.Sources;

/// <summary>Resolution of a disparity: the chosen value plus a record shaped
/// field/designator/chosen_value/chosen_by/resolution/winning_tier/evidence.</summary>
public sealed record ConflictResolution(
    string Field,
    string? Designator,
    string? ChosenValue,
    string ChosenBy,
    string Resolution,
    int? WinningTier,
    string? WinningTierName,
    bool WebTied,
    IReadOnlyList<EvidenceItem> Evidence);
