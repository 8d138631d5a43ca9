using PelteRa.Assessment.Core.Governance;
using PelteRa.Assessment.Core.Versioning;
using PelteRa.Services.Identity;

namespace PelteRa.Services.Governance;

/// <summary>
/// Waivers: the answer to "this blocks me". Someone lacks a capability, asks for it, a
/// policy holder grants it — scoped (one record or subtree, or project-wide), with either
/// a dated expiry or exactly one use — and the grant is signed. The requester's UI then
/// proceeds and presents the waiver id at the gate, which re-checks it before admitting
/// anything: valid, granted, unexpired, not revoked, ours, right capability, right scope.
///
/// A waiver is request → decide, never open-ended, and the decider is a different person
/// from the requester unless the requester may edit the policy. Single-use waivers are
/// the "+" affordance: one flagged record.
/// </summary>
public sealed class ProjectWaiverService
{
    public const string ACTION_REQUESTED = "waiver.requested";
    public const string ACTION_GRANTED = "waiver.granted";
    public const string ACTION_DENIED = "waiver.denied";
    public const string ACTION_REVOKED = "waiver.revoked";
    public const string ACTION_EXPIRED = "waiver.expired";
    public const string ACTION_CONSUMED = "waiver.consumed";

    private readonly ProjectAuditService m_audit;
    private readonly ProjectTrustService m_trust;
    private readonly ProjectPolicyService m_policy;

    /// <summary>
    /// Each missing service is built on the ones before it, so defaults share one audit service and
    /// one trust service. That is why the order audit, trust, policy is kept.
    /// </summary>
    public ProjectWaiverService(ProjectAuditService? audit = null, ProjectTrustService? trust = null, ProjectPolicyService? policy = null)
    {
        m_audit = audit ?? new ProjectAuditService();
        m_trust = trust ?? new ProjectTrustService(m_audit);
        m_policy = policy ?? new ProjectPolicyService(m_audit, m_trust);
    }

    public static string WaiversDir(string repoRoot) => Path.Combine(repoRoot, ".peltera", "waivers");
    public static string WaiverPath(string repoRoot, string id) => Path.Combine(WaiversDir(repoRoot), $"{id}.json");

    /// <summary>
    /// Every waiver. With <paramref name="settle"/> true, granted waivers whose expiry
    /// has passed are reconciled to Expired — and that transition is audited once.
    /// </summary>
    public IReadOnlyList<Waiver> List(string repoRoot, bool settle = false)
    {
        string dir = WaiversDir(repoRoot);
        if (!Directory.Exists(dir)) return Array.Empty<Waiver>();
        List<Waiver> result = new List<Waiver>();
        foreach (string file in Directory.EnumerateFiles(dir, "*.json"))
        {
            Waiver waiver;
            // A file that cannot be read is skipped, not fatal, so one locked file does not hide
            // the rest. Parse errors that are not I/O errors still propagate.
            try { waiver = WaiverRules.FromJson(File.ReadAllText(file)); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            if (waiver == null) continue;
            // Settling writes and audits only on the Granted-to-Expired step. Once saved as
            // Expired the state is no longer Granted, so a later listing does not audit it again.
            if (settle && waiver.State == EWaiverState.Granted && WaiverRules.EffectiveState(waiver, DateTimeOffset.UtcNow) == EWaiverState.Expired)
            {
                waiver = waiver with { State = EWaiverState.Expired };
                Write(repoRoot, waiver);
                m_audit.Append(repoRoot, "PelteRa", ACTION_EXPIRED, waiver.Id,
                    $"Waiver {waiver.Id} for {waiver.RequesterName} ('{Capabilities.TitleOf(waiver.Capability)}') expired unused");
            }
            result.Add(waiver);
        }
        // Newest request first, because file enumeration order is not defined.
        return result.OrderByDescending(w => w.RequestedUtc).ToList();
    }

    /// <summary>One waiver by id, or null.</summary>
    public Waiver? Find(string repoRoot, string id)
    {
        // The id becomes a file name as given, so it is joined under the waivers directory without
        // any check here.
        string path = WaiverPath(repoRoot, id);
        try { return File.Exists(path) ? WaiverRules.FromJson(File.ReadAllText(path)) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>An ACTIVE waiver letting this user through this scope, or null. What the UI's request ladder checks.</summary>
    public Waiver? FindActive(string repoRoot, ICurrentUser user, string capability, string? path) =>
        List(repoRoot).FirstOrDefault(w => WaiverRules.IsActive(w, DateTimeOffset.UtcNow) && WaiverRules.Covers(w, user.UserId, capability, path));

    /// <summary>The notes-on-record audit: earlier denied or revoked waivers for the same requester, capability and scope.</summary>
    public IReadOnlyList<Waiver> History(string repoRoot, Waiver request) =>
        List(repoRoot).Where(w => w.Id != request.Id
            && string.Equals(w.RequesterId, request.RequesterId, StringComparison.OrdinalIgnoreCase)
            && w.Capability == request.Capability
            && string.Equals(ProjectPolicy.NormalizeScope(w.Scope), ProjectPolicy.NormalizeScope(request.Scope), StringComparison.OrdinalIgnoreCase)
            && w.State is EWaiverState.Denied or EWaiverState.Revoked).ToList();

    // ---- Request ---------------------------------------------------------------------

    /// <param name="singleUse">One-use waiver ("+"); it carries no expiry.</param>
    public Waiver Request(string repoRoot, ICurrentUser user, string capability, string? scope, string reason,
        DateTimeOffset? expiresUtc, bool singleUse)
    {
        if (string.IsNullOrWhiteSpace(reason)) throw new PolicyException("A waiver request needs a reason.");
        // "*" is refused even if IsKnown accepts it, so one waiver can never cover every
        // capability.
        if (!Capabilities.IsKnown(capability) || capability == "*")
            throw new PolicyException("A waiver is for one specific capability.");
        if (!singleUse && expiresUtc == null)
            throw new PolicyException("A waiver is either single-use or has an expiry; never open-ended.");
        // Only checked for dated waivers. A single-use request ignores any expiry it is given and
        // stores null.
        if (!singleUse && expiresUtc <= DateTimeOffset.UtcNow)
            throw new PolicyException("The expiry must lie in the future.");

        // One timestamp is used for the id, RequestedUtc and the signature, so all three agree.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        Waiver waiver = new Waiver(
            WaiverRules.NewId(now), capability, ProjectPolicy.NormalizeScope(scope),
            user.UserId, user.DisplayName, now, reason.Trim(),
            singleUse ? null : expiresUtc?.ToUniversalTime(), singleUse,
            new PolicySignature(user.DisplayName, user.Method, user.KeyId, now, string.Empty));

        m_trust.EnsureEnrolled(repoRoot, user);
        // The payload is built from the waiver before its signature is set, so the empty
        // placeholder value is not part of what gets signed.
        Waiver signed = waiver with { RequestSignature = Sign(repoRoot, user, WaiverRules.RequestPayload(waiver), now) };
        Write(repoRoot, signed);
        m_audit.Append(repoRoot, user.DisplayName, ACTION_REQUESTED, signed.Id,
            $"{user.DisplayName} requested waiver {signed.Id}: '{Capabilities.TitleOf(capability)}'"
            + (signed.Scope == null ? " (project-wide)" : $" for '{signed.Scope}'") + $", {Bound(signed)} — {signed.Reason}");
        return signed;
    }

    // ---- Grant / deny ----------------------------------------------------------------

    public Waiver Decide(string repoRoot, ICurrentUser user, string waiverId, bool grant, string reason)
    {
        Waiver waiver = Find(repoRoot, waiverId) ?? throw new PolicyException($"Waiver {waiverId} was not found.");
        // Only Pending waivers can be decided, so a waiver is granted or denied at most once. The
        // file is read and written again without a lock, so two deciders racing are not excluded
        // here.
        if (waiver.State != EWaiverState.Pending) throw new PolicyException($"Waiver {waiverId} is {waiver.State}, not pending.");

        ProjectPolicy? policy = m_policy.Load(repoRoot).Policy;
        // The "no policy" wording assumes Holds lets anyone through when the policy is null. In
        // that case the self-decision check below also passes for any user.
        if (!PolicyEvaluator.Holds(policy, user.UserId, "policy.waive", waiver.Scope))
            throw new PolicyException("Deciding a waiver needs 'Grant waivers' for its scope. "
                + $"Held by {(policy != null ? string.Join(", ", PolicyEvaluator.HoldersOf(policy, "policy.waive", waiver.Scope)) : "everyone (no policy)")}.");
        // The load-bearing check: only a policy editor may decide their own request.
        if (string.Equals(waiver.RequesterId, user.UserId, StringComparison.OrdinalIgnoreCase)
            && !PolicyEvaluator.Holds(policy, user.UserId, "policy.edit", null))
            throw new PolicyException("You cannot decide your own waiver request; a second person must.");

        DateTimeOffset now = DateTimeOffset.UtcNow;
        Waiver decided = waiver with
        {
            State = grant ? EWaiverState.Granted : EWaiverState.Denied,
            DeciderId = user.UserId, DeciderName = user.DisplayName, DecidedUtc = now,
            DecisionReason = reason?.Trim() ?? string.Empty,
        };
        // Enrolment comes before signing because Sign asks the trust service for this user's
        // signing identity.
        m_trust.EnsureEnrolled(repoRoot, user);
        // The decision payload is built after the state, decider and time are set, so the
        // signature covers the decision itself.
        decided = decided with { DecisionSignature = Sign(repoRoot, user, WaiverRules.DecisionPayload(decided), now) };
        Write(repoRoot, decided);

        m_audit.Append(repoRoot, user.DisplayName, grant ? ACTION_GRANTED : ACTION_DENIED, decided.Id,
            $"{user.DisplayName} {(grant ? "granted" : "denied")} waiver {decided.Id} for {decided.RequesterName} ('{Capabilities.TitleOf(decided.Capability)}', {Bound(decided)})"
            + (decided.DecisionReason.Length > 0 ? $": {decided.DecisionReason}" : string.Empty));
        return decided;
    }

    public Waiver Revoke(string repoRoot, ICurrentUser user, string waiverId, string reason)
    {
        Waiver waiver = Find(repoRoot, waiverId) ?? throw new PolicyException($"Waiver {waiverId} was not found.");
        // The effective state is used, so a waiver that has passed its expiry but is still stored
        // as Granted cannot be revoked. A consumed waiver cannot be revoked either.
        if (WaiverRules.EffectiveState(waiver, DateTimeOffset.UtcNow) != EWaiverState.Granted)
            throw new PolicyException($"Waiver {waiverId} is {WaiverRules.EffectiveState(waiver, DateTimeOffset.UtcNow)}; only a granted, unused waiver can be revoked.");
        if (!PolicyEvaluator.Holds(m_policy.Load(repoRoot).Policy, user.UserId, "policy.waive", waiver.Scope))
            throw new PolicyException("Revoking a waiver needs 'Grant waivers' for its scope.");

        DateTimeOffset now = DateTimeOffset.UtcNow;
        Waiver revoked = waiver with { State = EWaiverState.Revoked, RevokedBy = user.DisplayName, RevokedUtc = now, RevocationReason = reason?.Trim() ?? string.Empty };
        m_trust.EnsureEnrolled(repoRoot, user);
        revoked = revoked with { RevocationSignature = Sign(repoRoot, user, WaiverRules.RevocationPayload(revoked), now) };
        Write(repoRoot, revoked);
        m_audit.Append(repoRoot, user.DisplayName, ACTION_REVOKED, revoked.Id,
            $"{user.DisplayName} revoked waiver {revoked.Id} for {revoked.RequesterName}" + (revoked.RevocationReason.Length > 0 ? $": {revoked.RevocationReason}" : string.Empty));
        return revoked;
    }

    /// <summary>
    /// Spends a single-use waiver. Called by the gate after it has admitted the record:
    /// the one use is recorded BEFORE the waiver is returned to the caller, so a waiver
    /// can flag at most one record.
    /// </summary>
    public Waiver? Consume(string repoRoot, ICurrentUser user, string waiverId, string recordRef)
    {
        Waiver? waiver = Find(repoRoot, waiverId);
        // A waiver that is not single-use, or is not Granted, comes back unchanged and nothing is
        // recorded. The gate must not read a non-null result as success. Expiry is not checked
        // here; single-use waivers carry no expiry.
        if (waiver == null || !waiver.SingleUse || waiver.State != EWaiverState.Granted) return waiver;
        Waiver consumed = waiver with { State = EWaiverState.Consumed, ConsumedUtc = DateTimeOffset.UtcNow, ConsumedBy = user.DisplayName, ConsumedRecord = recordRef };
        // Saved before the audit entry and before returning, so if the audit fails the waiver is
        // already spent.
        Write(repoRoot, consumed);
        // Not signed: the grant signature is the attestation; this only narrows its validity to one use.
        m_audit.Append(repoRoot, user.DisplayName, ACTION_CONSUMED, consumed.Id,
            $"{user.DisplayName} used single-use waiver {consumed.Id} for '{recordRef}' ('{Capabilities.TitleOf(consumed.Capability)}'); it is now spent");
        return consumed;
    }

    private PolicySignature Sign(string repoRoot, ICurrentUser user, string payload, DateTimeOffset when)
    {
        ISigningService sealer = m_trust.SigningFor(repoRoot, user);
        // The signature covers the SHA-256 of the payload text, not the text itself.
        SignatureRecord r = sealer.Sign(FileHash.Sha256(payload), user.DisplayName, "waiver", when);
        return new PolicySignature(r.SignerName, r.Method, r.KeyId, r.SignedUtc, r.Value, r.Vetting);
    }

    private static void Write(string repoRoot, Waiver waiver)
    {
        Directory.CreateDirectory(WaiversDir(repoRoot));
        // Each write replaces the whole file. The waiver file holds only the latest state, and
        // earlier steps survive only in their signatures and the audit log.
        File.WriteAllText(WaiverPath(repoRoot, waiver.Id), WaiverRules.ToJson(waiver));
    }

    /// <summary>
    /// This relies on the rule that a waiver that is not single-use always has an expiry, which
    /// Request enforces. A hand-edited file breaking that rule would throw here.
    /// </summary>
    private static string Bound(Waiver w) => w.SingleUse
        ? "single use"
        : $"until {w.ExpiresUtc!.Value.ToUniversalTime():yyyy-MM-dd HH:mm} UTC";
}
