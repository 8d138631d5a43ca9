using System;
using System.Collections.Generic;
using System.Linq;
using PelteRa.Assessment.Core.Versioning;

namespace PelteRa.Assessment.Core.Governance;

/// <summary>One saved version of the project's policy (ADR-012).</summary>
public sealed record PolicyVersion(ProjectPolicy Policy, DateTimeOffset AsOfUtc, string Source);

/// <summary>What the policy in force at a point in time was - and whether it was in force at all, or inferred (ADR-040).</summary>
public sealed record PolicyInForce(ProjectPolicy? Policy, string Basis, bool Assumed);

public sealed record PolicyVersionVerdict(PolicyVersion Version, bool Ok, string Reason);
public sealed record WaiverVerdict(Waiver Waiver, string Step, bool Ok, string Reason);

/// <summary>
/// How a policy and its signature become a <see cref="SignatureRecord"/> - itself a
/// small formalism, so it lives next to the types it transforms (ADR-037).
/// </summary>
public static class PolicySignatures
{
    /// <summary>
    /// These strings are passed as the intent of the signature record, so changing either value
    /// changes what the composite service is asked to judge.
    /// </summary>
    public const string POLICY_INTENT = "policy";
    public const string WAIVER_INTENT = "waiver";

    public static SignatureRecord ToRecord(this PolicySignature s, string intent) =>
        new(s.SignerName, intent, s.SignedUtc, s.Method, s.Value, s.KeyId, s.Vetting);
}

/// <summary>
/// The history of a project's policy, each version in force from its saving until the
/// next (ADR-012), and the judgment of who may - and in turn who had the right to -
/// waive a vulnerability (ADR-009). The whole history is there to be audited: a change
/// made under an earlier policy is not evicted by a later edit, and a waiver survives
/// the revocation of its author's entitlement. Judging a past decision against the
/// current policy would be judging the past by rules that did not exist then.
///
/// History begins when governance does. Before the first trust root, a bare name with
/// no signature is all there was at either end of the chain, and building one is how a
/// project is adopted (ADR-019, ADR-040).
/// </summary>
public sealed class PolicyHistory
{
    /// <summary>A project with no policy and nothing before one: everyone may do everything, and there is nothing to judge.</summary>
    public static PolicyHistory Empty { get; } = new(Array.Empty<PolicyVersion>());

    // Oldest first.
    private readonly List<PolicyVersion> m_versions;

    // When this state of the project began to be written down (ADR-040).
    private readonly DateTimeOffset? m_adoptedUtc;

    public PolicyHistory(IEnumerable<PolicyVersion> versions, DateTimeOffset? adoptedUtc = null)
    {
        // Sorting here is what At, Latest, AdoptedUtc and Judge rely on. OrderBy is stable, so
        // versions with equal instants keep their input order, and the later one among them wins
        // in At.
        m_versions = versions.OrderBy(v => v.AsOfUtc).ToList();
        m_adoptedUtc = adoptedUtc;
    }

    public IReadOnlyList<PolicyVersion> Versions => m_versions;

    /// <summary>The policy now in force, or null if there is none.</summary>
    public PolicyVersion? Latest => m_versions.Count == 0 ? null : m_versions[^1];

    /// <summary>
    /// When governance, and with it the project-relative working state, began to be
    /// tracked: the adoption instant or the saving of the first version, whichever is
    /// earlier (ADR-040). Between an earlier adoption and the first version on record,
    /// the policy in force is inferred.
    /// </summary>
    public DateTimeOffset? AdoptedUtc
    {
        get
        {
            if (m_versions.Count == 0)
                return m_adoptedUtc;
            var earliest = m_versions[0].AsOfUtc;
            // An adoption instant later than the first version is ignored; the first saving is
            // then the start. For example, adoption on the 10th with a first version on the 5th
            // gives the 5th.
            return m_adoptedUtc is { } a && a < earliest ? a : earliest;
        }
    }

    /// <summary>The policy in force at <paramref name="whenUtc"/>: the last version saved at or before then (the window runs from that saving up to the next).</summary>
    /// <param name="whenUtc">The instant to look up, in UTC.</param>
    public PolicyInForce At(DateTimeOffset whenUtc)
    {
        // With no versions, the adoption instant is irrelevant: everything is allowed at any time.
        if (m_versions.Count == 0)
            return new PolicyInForce(null, "no policy: everyone may do everything", false);

        // Before the first signing there was no governance at all (ADR-040).
        var adopted = AdoptedUtc!.Value;
        // The comparison is strict, so an instant equal to the adoption falls through to the
        // lookup below instead of being treated as ungoverned.
        if (whenUtc < adopted)
            return new PolicyInForce(null,
                $"made before governance was enabled ({adopted.ToUniversalTime():yyyy-MM-dd HH:mm} UTC)", false);

        PolicyVersion? inForce = null;
        foreach (var v in m_versions)
        {
            // A version saved exactly at whenUtc is already in force, because only a strictly
            // later instant stops the scan.
            if (v.AsOfUtc > whenUtc)
                break;
            inForce = v;
        }

        // This is null only when whenUtc lies between an earlier adoption and the first version.
        if (inForce is not null)
            return new PolicyInForce(inForce.Policy, Describe(inForce), false);

        // Between the adoption and the first version taken afterwards, none of them in
        // force then. The earliest version stands in for it, said as inference (ADR-040).
        var first = m_versions[0];
        // Assumed is true only on this path; every other result is either a recorded version or no
        // policy.
        return new PolicyInForce(first.Policy,
            "the earliest policy on record (" + Describe(first) + "), standing in for the one in force at the time, which history does not have",
            true);
    }

    /// <summary>
    /// The instant is shown in UTC to minute precision, so two savings in the same minute read
    /// alike.
    /// </summary>
    public static string Describe(PolicyVersion v) =>
        $"policy saved {v.AsOfUtc.ToUniversalTime():yyyy-MM-dd HH:mm} UTC by {v.Policy.Signature?.SignerName ?? "nobody (unsigned)"}";

    // --------------------------------------------------------------- membership

    /// <summary>
    /// Judges the history as a chain: is the project's native root of trust the one the
    /// project carries, and does each version follow from the last (ADR-037, ADR-038)?
    /// A version is accepted if it was signed by a key bound to a user who held
    /// <c>policy.edit</c> under the policy before it - the standing check applied going
    /// forward. Historical verdicts are never recomputed under the current policy: a
    /// version made under rules that have since changed did not break anything.
    /// </summary>
    public IReadOnlyList<PolicyVersionVerdict> Judge(TrustStore trust)
    {
        // One composite service is shared across all versions; the null first argument is passed
        // as it stands.
        var composite = new CompositeSigningService(null, trust);
        var verdicts = new List<PolicyVersionVerdict>();
        ProjectPolicy? previous = null;

        foreach (var v in m_versions)
        {
            var (ok, reason) = JudgeVersion(v, previous, trust, composite);
            verdicts.Add(new PolicyVersionVerdict(v, ok, reason));
            // The previous policy advances even when a version fails, so one rejected version does
            // not cascade into rejecting every version after it.
            previous = v.Policy;
        }

        return verdicts;
    }

    private static (bool Ok, string Reason) JudgeVersion(
        PolicyVersion v, ProjectPolicy? previous, TrustStore trust, CompositeSigningService composite)
    {
        var sig = v.Policy.Signature;
        if (sig is null)
            return (false, "the version is not signed");

        var verdict = composite.Judge(v.Policy.ContentHash, sig.ToRecord(PolicySignatures.POLICY_INTENT));
        if (!verdict.Ok)
            return (false, "signature: " + verdict.Reason);

        if (previous is null)
        {
            // The initial version's native root of trust is the trust store itself (ADR-019, ADR-037).
            var root = trust.RootAt(v.AsOfUtc);
            // Without a root at the time of saving, any verified signature is accepted for the
            // initial version.
            if (root is null)
                return (true, "initial policy, saved by " + sig.SignerName + " before the project had a trust root");
            // A root with a key id only matches a signature that has one too; an unsigned-key
            // signature never counts as the root's.
            if (sig.KeyId is not null && root.KeyId == sig.KeyId)
                return (true, "initial policy, saved by the trust root " + sig.SignerName);
            return (false, $"initial policy saved by {sig.SignerName}, not by the trust root ({root.DisplayName})");
        }

        // The standing check, applied going forward to each version against the policy
        // it actually stood in: a version made before keys had user names can only be
        // judged by who its signer was named in that policy.
        var signerId = UserIdOf(sig, trust, previous);
        // Each later version is checked against the previous version, never the current one, so a
        // signer who held policy.edit then stays accepted after losing it.
        if (signerId is not null && PolicyEvaluator.Holds(previous, signerId, "policy.edit"))
            return (true, $"saved by {sig.SignerName}, who held '{Capabilities.TitleOf("policy.edit")}' under the previous version");

        return (false, $"saved by {sig.SignerName}, who did not hold '{Capabilities.TitleOf("policy.edit")}' under the previous version");
    }

    /// <summary>
    /// The user a signature was made by: by its key if that key is bound to a user,
    /// otherwise by its name asserted in the policy as it stood when the signature was made.
    /// </summary>
    private static string? UserIdOf(PolicySignature s, TrustStore trust, ProjectPolicy? policy)
    {
        // The key binding wins over the name: a name is looked up among the grants only when there
        // is no key id, the key is unknown, or its user id is null. The first grant with a
        // matching display name is taken, so duplicate names resolve to the earliest.
        return (s.KeyId is not null ? trust.Find(s.KeyId)?.UserId : null)
              ?? policy?.Grants.FirstOrDefault(g => string.Equals(g.DisplayName, s.SignerName, StringComparison.Ordinal))?.UserId;
    }

    /// <summary>
    /// Judges the history of who may waive a vulnerability (ADR-009): the decision is
    /// taken by whoever holds <c>policy.waive</c> for its scope under the policy as it
    /// stood at the moment (ADR-040), and a proposal or a denial has no hearing by
    /// whoever proposed it. The whole history is there to be audited, whether or not it
    /// is being honoured now.
    /// </summary>
    public IReadOnlyList<WaiverVerdict> Judge(Waiver w, TrustStore trust)
    {
        var composite = new CompositeSigningService(null, trust);
        var verdicts = new List<WaiverVerdict>();

        // A decision is judged only when both its signature and its instant are present; a waiver
        // with neither, or with only one, yields no decision verdict, and the list may come back
        // empty.
        if (w.DecisionSignature is not null && w.DecidedUtc is { } decided)
        {
            // The signature covers the waiver with that state: the state is the
            // decision embodied, and is not itself signed.
            var record = w with { State = w.State == EWaiverState.Denied ? EWaiverState.Denied : EWaiverState.Granted };
            var verdict = composite.Judge(FileHash.Sha256(WaiverRules.DecisionPayload(record)), w.DecisionSignature.ToRecord(PolicySignatures.WAIVER_INTENT));

            if (!verdict.Ok)
            {
                verdicts.Add(new WaiverVerdict(w, "decision", false, "decision signature: " + verdict.Reason));
            }
            else
            {
                // The policy is looked up at the decision instant, not now, so a decider whose
                // entitlement was later withdrawn still passes.
                var inForce = At(decided);
                var signerId = UserIdOf(w.DecisionSignature, trust, inForce.Policy);

                if (inForce.Policy is null)
                {
                    // With no policy in force, either because none exists or because the decision
                    // predates adoption, any verified signer is accepted.
                    verdicts.Add(new WaiverVerdict(w, "decision", true, $"decided by {w.DeciderName} ({inForce.Basis})"));
                }
                else if (signerId is null || !PolicyEvaluator.Holds(inForce.Policy, signerId, "policy.waive", w.Scope))
                {
                    verdicts.Add(new WaiverVerdict(w, "decision", false,
                        $"decided by {w.DeciderName}, who did not hold '{Capabilities.TitleOf("policy.waive")}' for its scope under the {inForce.Basis}"));
                }
                // Nobody grades their own work, unless they may edit the policy itself.
                else if (string.Equals(signerId, w.RequesterId, StringComparison.OrdinalIgnoreCase)
                         && !PolicyEvaluator.Holds(inForce.Policy, signerId, "policy.edit"))
                {
                    verdicts.Add(new WaiverVerdict(w, "decision", false,
                        $"decided by its own requester, {w.DeciderName}, who did not hold '{Capabilities.TitleOf("policy.edit")}' under the {inForce.Basis}"));
                }
                else
                {
                    verdicts.Add(new WaiverVerdict(w, "decision", true, "decided by " + w.DeciderName + ", entitled under the " + inForce.Basis));
                }
            }
        }

        if (w.RevocationSignature is not null && w.RevokedUtc is { } revoked)
        {
            // Unlike the decision, the revocation payload is built from the waiver exactly as
            // stored, with its current state.
            var verdict = composite.Judge(FileHash.Sha256(WaiverRules.RevocationPayload(w)), w.RevocationSignature.ToRecord(PolicySignatures.WAIVER_INTENT));
            if (!verdict.Ok)
            {
                verdicts.Add(new WaiverVerdict(w, "revocation", false, "revocation signature: " + verdict.Reason));
            }
            else
            {
                // Revocation is judged by policy.waive for the scope alone; there is no
                // self-revocation rule like the one for decisions.
                var inForce = At(revoked);
                var signerId = UserIdOf(w.RevocationSignature, trust, inForce.Policy);

                if (inForce.Policy is null)
                    verdicts.Add(new WaiverVerdict(w, "revocation", true, $"revoked by {w.RevokedBy} ({inForce.Basis})"));
                else if (signerId is null || !PolicyEvaluator.Holds(inForce.Policy, signerId, "policy.waive", w.Scope))
                    verdicts.Add(new WaiverVerdict(w, "revocation", false,
                        $"revoked by {w.RevokedBy}, who did not hold '{Capabilities.TitleOf("policy.waive")}' for its scope under the {inForce.Basis}"));
                else
                    verdicts.Add(new WaiverVerdict(w, "revocation", true, "revoked by " + w.RevokedBy + ", entitled under the " + inForce.Basis));
            }
        }

        return verdicts;
    }
}

/// <summary>
/// The grants a project's policy makes, arranged per user: project-wide and each
/// folder's own - the shape the administration's summary draws (ADR-032, ADR-037).
/// One row per user.
/// </summary>
public sealed record GrantsSummaryRow(string UserId, string DisplayName, string ProjectWide, string ByFolder);
