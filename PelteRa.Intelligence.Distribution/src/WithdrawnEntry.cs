using PelteRa.Intelligence.Core.Model;

namespace PelteRa.Intelligence.Distribution;

/// <summary>Withdrawn/retracted entry list in a bundle; state = retracted for retractions.</summary>
public sealed record WithdrawnEntry(string FindingId, FindingState State);
