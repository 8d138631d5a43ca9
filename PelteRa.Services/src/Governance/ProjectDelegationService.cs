using PelteRa.Assessment.Core.Governance;
using PelteRa.Assessment.Core.Versioning;
using PelteRa.Services.Identity;

namespace PelteRa.Services.Governance;

/// <summary>
/// The files behind delegation.
///
/// A delegation is one small signed file under <c>.peltera/delegations/</c>. Revoking does not delete
/// the file: it writes the same delegation back with a signed revocation added. A delegation whose
/// signature does not verify grants nothing.
/// </summary>
public sealed class ProjectDelegationService
{
    /// <summary>Audit action: a capability lent to someone.</summary>
    public const string ACTION_DELEGATED = "grant.delegated";

    /// <summary>Audit action: a delegation taken back, ahead of its end date.</summary>
    public const string ACTION_DELEGATION_REVOKED = "grant.delegation_revoked";

    private readonly ProjectAuditService m_audit;
    private readonly ProjectTrustService m_trust;

    public ProjectDelegationService(ProjectAuditService? audit = null, ProjectTrustService? trust = null)
    {
        m_audit = audit ?? new ProjectAuditService();
        m_trust = trust ?? new ProjectTrustService(m_audit);
    }

    /// <summary>The directory delegation files live in.</summary>
    public static string DelegationsDir(string repoRoot) =>
        Path.Combine(repoRoot, ".peltera", "delegations");

    /// <summary>The file for one delegation, by its identifier.</summary>
    public static string DelegationPath(string repoRoot, string id) =>
        Path.Combine(DelegationsDir(repoRoot), id + ".json");

    /// <summary>Every delegation on disk that reads and parses; a file that does not is ignored. Newest first.</summary>
    public IReadOnlyList<Delegation> List(string repoRoot)
    {
        var dir = DelegationsDir(repoRoot);
        if (!Directory.Exists(dir))
            return Array.Empty<Delegation>();

        var list = new List<Delegation>();
        foreach (var file in Directory.EnumerateFiles(dir, "*.json"))
        {
            try
            {
                var d = DelegationRules.FromJson(File.ReadAllText(file));
                if (d != null)
                    list.Add(d);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* unreadable: skip */ }
        }
        // Files are enumerated in no set order, so the list is sorted here; ties on CreatedUtc
        // keep no defined order.
        return list.OrderByDescending(d => d.CreatedUtc).ToList();
    }

    /// <summary>One delegation by its identifier; <c>null</c> when the file does not exist or will not parse.</summary>
    public Delegation? Find(string repoRoot, string id)
    {
        var path = DelegationPath(repoRoot, id);
        try
        {
            return File.Exists(path) ? DelegationRules.FromJson(File.ReadAllText(path)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Does this delegation's signature verify, and was it signed by the member who is delegating?
    /// Checked against the given trust store, or the project's current one when none is given. A
    /// revocation, when there is one, must verify as well.
    /// </summary>
    public (bool ok, string reason) Judge(string repoRoot, Delegation d, TrustStore? trust = null)
    {
        trust ??= m_trust.Load(repoRoot);
        var verifier = new CompositeSigningService(null, trust);

        // Both Judge calls label the record "delegation", matching the label Sign uses when
        // creating it.
        var grant = verifier.Judge(FileHash.Sha256(DelegationRules.Payload(d)),
            PolicySignatures.ToRecord(d.Signature, "delegation"));
        if (!grant.Ok)
            return (false, "the delegator's signature does not verify: " + grant.Reason);

        // A signature that verifies is not enough: it must come from the delegator. With a key,
        // the key's owner in the trust store must be the delegator's id; without one, only the
        // signer name is compared, case-sensitively.
        if (!SignedBy(d.Signature, trust, d.DelegatorId, d.DelegatorName))
            return (false, "signed by " + d.Signature.SignerName + ", not by the delegator " + d.DelegatorName);

        // A revocation is checked only for a valid signature here, not for who signed it; the rule
        // on who may revoke is enforced only in Revoke.
        if (d.RevocationSignature != null)
        {
            var retraction = verifier.Judge(FileHash.Sha256(DelegationRules.RevocationPayload(d)),
                PolicySignatures.ToRecord(d.RevocationSignature, "delegation"));
            if (!retraction.Ok)
                return (false, "the revocation's signature does not verify: " + retraction.Reason);
        }

        return (true, "authentic");
    }

    /// <summary>The authentic delegations that cover the given capability for the user, on the whole
    /// project or on the path, at the given moment (now by default).</summary>
    public IReadOnlyList<Delegation> ActiveFor(string repoRoot, ProjectPolicy? policy, string userId,
        string capability, string? path, DateTimeOffset? atUtc = null)
    {
        var trust = m_trust.Load(repoRoot);
        // One trust store is loaded and passed to every Judge call, so the whole list is judged
        // against the same store rather than reloading it per delegation.
        return DelegationEvaluator.Covering(policy, List(repoRoot).Where(d => Judge(repoRoot, d, trust).ok),
            userId, capability, path, atUtc ?? DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Lend capabilities to <paramref name="delegateId"/> until <paramref name="untilUtc"/>. Checked
    /// against the same composition the evaluator applies — you cannot lend what you do not hold.
    /// </summary>
    public Delegation Create(string repoRoot, ProjectPolicy? policy, ICurrentUser delegator,
        string delegateId, string delegateName, IReadOnlyList<string> capabilities, string? scope,
        DateTimeOffset untilUtc, string? reason)
    {
        var normalizedScope = ProjectPolicy.NormalizeScope(scope);
        if (capabilities.Count == 0)
            throw new PolicyException("Choose at least one capability to delegate.");

        // The delegate id is compared case-insensitively to the delegator's, so lending to oneself
        // with different letter case is refused too.
        if (string.IsNullOrWhiteSpace(delegateId) || string.Equals(delegateId, delegator.UserId, StringComparison.OrdinalIgnoreCase))
            throw new PolicyException("A delegation goes to someone else.");

        foreach (var capability in capabilities)
        {
            if (!DelegationRules.IsDelegable(capability))
                throw new PolicyException($"'{Capabilities.TitleOf(capability)}' cannot be delegated; it is changed in the policy itself.");

            // Each capability is checked against the delegator's own holdings at the normalized
            // scope, so one capability the delegator lacks rejects the whole delegation and
            // nothing is written.
            if (!PolicyEvaluator.Holds(policy, delegator.UserId, capability, normalizedScope))
                throw new PolicyException($"You do not hold '{Capabilities.TitleOf(capability)}'"
                    + (normalizedScope == null ? " for the whole project" : $" in '{normalizedScope}'") + ", so you cannot lend it.");
        }

        var now = DateTimeOffset.UtcNow;
        // With no policy the limit is 90 days. Created now with a limit of 90, an end date 90 days
        // and one second away is rejected.
        var maxDays = policy?.MaxDelegationDaysOrDefault ?? DelegationRules.DEFAULT_MAX_DAYS;
        if (untilUtc <= now)
            throw new PolicyException("The delegation would already be over.");
        if (untilUtc > now.AddDays(maxDays))
            throw new PolicyException($"A delegation lasts at most {maxDays} days here; anything longer goes through the policy editor, where it belongs.");

        var d = new Delegation(DelegationRules.NewId(now), delegator.UserId, delegator.DisplayName,
            delegateId.Trim(), delegateName.Trim(), capabilities.Distinct(StringComparer.Ordinal).ToList(),
            normalizedScope, now, untilUtc.ToUniversalTime(), reason?.Trim() ?? string.Empty, now,
            new PolicySignature(delegator.DisplayName, "claimed", null, now, string.Empty));

        // The member is enrolled before signing so that SigningFor and later verification can find
        // a key for them.
        m_trust.EnsureEnrolled(repoRoot, delegator);
        // The signature is made over the payload of the delegation as it stands here, with the
        // claimed placeholder signature in place; Judge later hashes Payload(d) of the stored
        // record, so any field Payload covers must not change after this line.
        d = d with { Signature = Sign(repoRoot, delegator, DelegationRules.Payload(d), now) };

        // The file is written before the audit entry; if writing throws, no audit entry is made.
        Write(repoRoot, d);
        m_audit.Append(repoRoot, delegator.DisplayName, ACTION_DELEGATED, d.Id,
            $"{delegator.DisplayName} delegated {string.Join(", ", capabilities.Select(Capabilities.TitleOf))}"
            + (normalizedScope == null ? string.Empty : $" in '{normalizedScope}'")
            + $" to {d.DelegateName} until {d.UntilUtc:yyyy-MM-dd}"
            + (d.Reason.Length > 0 ? ": " + d.Reason : string.Empty));
        return d;
    }

    /// <summary>
    /// Take a live delegation back, ahead of its end date. Only the delegator or a holder of
    /// <c>policy.edit</c> may do it. The original file grows a signed revocation; nothing is erased.
    /// </summary>
    public Delegation Revoke(string repoRoot, ProjectPolicy? policy, ICurrentUser user, string id, string? reason)
    {
        var d = Find(repoRoot, id) ?? throw new PolicyException($"Delegation {id} was not found.");
        // Revoking twice is refused, so a file carries at most one revocation and its signature is
        // never overwritten.
        if (d.RevokedUtc != null)
            throw new PolicyException($"Delegation {id} is already revoked.");

        var now = DateTimeOffset.UtcNow;
        // A delegation that has already ended cannot be revoked; at exactly UntilUtc it counts as
        // ended.
        if (now >= d.UntilUtc)
            throw new PolicyException($"Delegation {id} ended on {d.UntilUtc:yyyy-MM-dd}; there is nothing to revoke.");

        var delegator = string.Equals(d.DelegatorId, user.UserId, StringComparison.OrdinalIgnoreCase);
        if (!delegator && !PolicyEvaluator.Holds(policy, user.UserId, "policy.edit"))
            throw new PolicyException("Only the delegator or a holder of 'Edit the policy' can revoke a delegation.");

        var retracted = d with
        {
            RevokedBy = user.DisplayName, RevokedById = user.UserId,
            RevokedUtc = now, RevocationReason = reason?.Trim() ?? string.Empty,
        };

        m_trust.EnsureEnrolled(repoRoot, user);
        // The revocation is signed over RevocationPayload of the record with the revoker and time
        // already set, so those fields must be filled in before signing, not after.
        retracted = retracted with { RevocationSignature = Sign(repoRoot, user, DelegationRules.RevocationPayload(retracted), now) };
        Write(repoRoot, retracted);

        m_audit.Append(repoRoot, user.DisplayName, ACTION_DELEGATION_REVOKED, id,
            $"{user.DisplayName} revoked delegation {id} ({d.DelegatorName} → {d.DelegateName}, until {d.UntilUtc:yyyy-MM-dd})"
            + (retracted.RevocationReason.Length > 0 ? ": " + retracted.RevocationReason : string.Empty));
        return retracted;
    }

    /// <summary>Was the signature made by the given member — by key when it has one, by name otherwise?</summary>
    private static bool SignedBy(PolicySignature s, TrustStore trust, string userId, string displayName)
    {
        if (s.KeyId != null)
            return string.Equals(trust.Find(s.KeyId)?.UserId, userId, StringComparison.OrdinalIgnoreCase);

        // Name matching is exact and ordinal, unlike the id matches, which ignore case.
        return string.Equals(s.SignerName, displayName, StringComparison.Ordinal);
    }

    // ---------- signing ----------

    private PolicySignature Sign(string repoRoot, ICurrentUser user, string payload, DateTimeOffset when)
    {
        var record = m_trust.SigningFor(repoRoot, user).Sign(FileHash.Sha256(payload), user.DisplayName,
            "delegation", when);
        return new PolicySignature(record.SignerName, record.Method, record.KeyId, record.SignedUtc, record.Value, record.Vetting);
    }

    // ---------- persistence ----------

    private static void Write(string repoRoot, Delegation d)
    {
        Directory.CreateDirectory(DelegationsDir(repoRoot));
        // The file is named by the delegation id, so writing a revocation replaces the original
        // file in place.
        File.WriteAllText(DelegationPath(repoRoot, d.Id), DelegationRules.ToJson(d));
    }
}
