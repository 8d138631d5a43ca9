using System;
using System.Collections.Generic;
using System.Linq;

namespace PelteRa.Assessment.Core.Governance;

/// <summary>
/// Which active delegations stand between a claimant and a capability.
///
/// It is a screen, not the decision. A delegation names a NAME, and a name is not an
/// identity — a person can occupy a position under one contact, and the same word under
/// another is simply not him. So this narrows the roster down to the candidates, and
/// <see cref="PolicyEvaluator"/> is then handed the DELEGATOR, who is an enrolled
/// fingerprint held against the record, with the delegation passed as proof.
///
/// <para>
/// Given the delegate's fingerprint instead, a delegation in an unenrolled name would
/// match nobody and be discarded silently; delegating to an enrolled name would then
/// admit the DELEGATE's own key, which was never granted anything. Keeping the two
/// apart as fingerprints throughout is what keeps that mistake unwritable.
/// </para>
/// </summary>
public static class DelegationEvaluator
{
    /// <summary>
    /// The delegations that <paramref name="userId"/> holds for <paramref name="capability"/>
    /// on <paramref name="path"/> at the instant — those that are in force AND whose
    /// delegator himself holds the capability at that instant.
    ///
    /// Rechecked rather than trusted. It is at the instant of the ACT that the holder must
    /// hold for standing to exist: approval is a point event, exercisable now, and a
    /// reconstruction on another desk months later lands in the open branch and asks a named
    /// person. Checking it only when WRITTEN made revocation a matter of the order the
    /// manifest was read in.
    /// </summary>
    public static IReadOnlyList<Delegation> Covering(
        ProjectPolicy policy,
        IEnumerable<Delegation> delegations,
        string userId,
        string capability,
        string? path,
        DateTimeOffset atUtc)
        => delegations.Where(d =>
               string.Equals(d.DelegateId, userId, StringComparison.OrdinalIgnoreCase)
               && d.Capabilities.Contains(capability, StringComparer.Ordinal)
               && DelegationRules.IsDelegable(capability)
               && DelegationRules.IsActive(d, atUtc)
               && ProjectPolicy.ScopeCovers(d.Scope, path)
               && PolicyEvaluator.Holds(policy, d.DelegatorId, capability, path, atUtc))
           .ToList();
}
