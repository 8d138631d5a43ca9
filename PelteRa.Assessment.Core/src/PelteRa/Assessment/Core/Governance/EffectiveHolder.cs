using System;
using System.Collections.Generic;

namespace PelteRa.Assessment.Core.Governance;

/// <summary>
/// A person who holds a capability, with the grants it came through.
/// </summary>
public sealed record EffectiveHolder(
    string UserId,
    string DisplayName,
    IReadOnlyList<string> Through,
    int? MinimumTierOverride,
    /// <summary>
    /// When the attestation lapses, or null if it does not.
    ///
    /// Carried because the desk that DECLINES a signature says WHY, and <i>has since
    /// lapsed</i> is not the same refusal as <i>no attestation at all</i>. Without the
    /// date the two desks give different answers for the same key depending on when they
    /// were asked — and one of the refusals is arguable while the other is not.
    /// </summary>
    DateTimeOffset? LapsesUtc = null);
