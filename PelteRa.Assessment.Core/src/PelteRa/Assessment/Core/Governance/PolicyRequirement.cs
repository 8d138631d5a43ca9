using System;
using System.Collections.Generic;

namespace PelteRa.Assessment.Core.Governance;

/// <summary>What an authored governance file demands before it may take force.</summary>
/// <remarks>
/// This is the accountability counterpart of the <em>pin</em>. The pin answers "which bytes are
/// genuine" — it extends no authority. The requirement answers "may these bytes govern", and is
/// the only part of an authored file that is consequential.
///
/// <para><b>Every field only raises the bar.</b> An authored file therefore cannot:</para>
/// <list type="bullet">
///   <item>lower a tier below the authority's own tiers. <c>MinimumTier</c> is a <i>floor on
///   accountability class</i> — §17.2's quorum governs the class of decision, not the status of
///   the record. A negative tier, or a tier below the authority's, is a downgrade and is
///   refused.</item>
///   <item>reduce the number of distinct authors. <c>MinimumSigners</c> may exceed the authority's
///   own need; it may not go below. "One, to be safe" is exactly the inversion §17.2 forbids.</item>
///   <item>disable author-exclusion, or widen it to self-affirmation.</item>
/// </list>
///
/// <para>An entity may not author itself into being allowed to declare its own conformance, and
/// may not weaken an authority that would otherwise check that.</para>
/// </remarks>
public sealed record PolicyRequirement(
    int MinimumTier,
    int MinimumSigners = 1,
    bool AuthorExclusion = false,
    string? RoleDiversity = null,
    int? PendingTimeoutHours = null)
{
    /// <summary>True when nothing is set. Equivalent to omitting the block.</summary>
    public bool IsDefault =>
        MinimumTier == 0 && MinimumSigners <= 1 && !AuthorExclusion &&
        string.IsNullOrEmpty(RoleDiversity) && PendingTimeoutHours is null;
}

/// <summary>
/// One grant of institutional authority: a named person holds roles, and those roles carry tiers.
/// "Assessor title is tier-bound: whoever holds the role." — §17.2
/// </summary>
/// <remarks>
/// A grant answers "is this actor authorised to fire this trigger", which is exactly what §17.2's
/// <c>Tier</c> is. Capability (<c>actor_kinds</c>) and permission are deliberately separate here:
/// §17.2's quorum asks the author about <i>tier</i>, not kind, so folding kind into the same
/// confirmation would smuggle a capability check in under a tier one.
/// </remarks>
public sealed record PolicyGrant(
    string UserId,
    string DisplayName,
    IReadOnlyList<string> Roles,
    IReadOnlyList<string> Capabilities,
    string? Scope = null,
    int? MinimumTierOverride = null,
    IReadOnlyList<string>? Excludes = null,
    DateTimeOffset? ValidFrom = null,
    DateTimeOffset? ValidUntil = null)
{
    /// <summary>A grant with no window is always current. A windowed grant lapses instead of
    /// leaving a stale credential live after someone leaves the programme.</summary>
    public bool IsActiveAt(DateTimeOffset atUtc) =>
        (ValidFrom is null || ValidFrom.Value <= atUtc) &&
        (ValidUntil is null || atUtc < ValidUntil.Value);
}

/// <summary>
/// A signature over an authored file, as the file itself declares it.
/// </summary>
/// <remarks>
/// Nothing in here is trusted. The file declares its own signature and that declaration is read
/// back untrusted; the signature is only honoured once it resolves, via the authored
/// <c>signature_algorithms</c> registry, to a public key whose fingerprint matches the pin that
/// predates the file.
/// </remarks>
public sealed record PolicySignature(
    string SignerName,
    string Method,
    string KeyId,
    DateTimeOffset SignedUtc,
    string Value,
    string? Vetting = null);
