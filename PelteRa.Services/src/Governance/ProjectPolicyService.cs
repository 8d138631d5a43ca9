using PelteRa.Assessment.Core.Governance;
using PelteRa.Assessment.Core.Versioning;
using PelteRa.Services.Git;
using PelteRa.Services.Identity;

namespace PelteRa.Services.Governance;

/// <summary>
/// Disk I/O for the project policy (<c>.peltera/policy.json</c>). It loads the policy and checks
/// its signature against the project's trusted keys. It saves the policy, signed with the author's
/// key at the current vetted tier. It runs the central permission check for governed actions and
/// writes the audit entries for each kind of change. No network; no UI types.
/// </summary>
public sealed class ProjectPolicyService
{
    // ── Audit actions this service records. ──

    /// <summary>Someone saved a version of the policy.</summary>
    public const string ACTION_POLICY_CHANGED = "policy.changed";

    /// <summary>Someone gave a person rights under the policy.</summary>
    public const string ACTION_GRANT_GIVEN = "grant.given";

    /// <summary>Someone removed a person's rights under the policy.</summary>
    public const string ACTION_GRANT_REVOKED = "grant.revoked";

    /// <summary>A permission check refused an action.</summary>
    public const string ACTION_ACCESS_DENIED = "access.denied";

    /// <summary>Governance was adopted: a policy was saved where no readable policy existed before.</summary>
    public const string ACTION_GOVERNANCE_ADOPTED = "records.governance_adopted";

    /// <summary>A grant with a ValidUntil reached that instant and no longer counts. The policy still lists it. Recorded once per grant per expiry instant (target = "{userId}@{scope-or-project}@{validUntilMinuteUtc}"), so a later expiry of the same grant is recorded again.</summary>
    public const string ACTION_GRANT_EXPIRED = "grant.expired";

    /// <summary>What a policy change is signed as in the record. It has its own vocabulary, separate from ordinary history, because it attests the rulebook itself.</summary>
    public const string POLICY_SIGNING_INTENT = "policy";

    /// <summary>The policy file's path inside a project. Its signing history is also read against this path.</summary>
    public const string POLICY_GIT_PATH = ".peltera/policy.json";

    private ProjectDelegationService? m_delegations;

    private readonly ProjectAuditService m_audit;
    private readonly ProjectTrustService m_trust;

    private readonly ProjectWaiverService m_waivers;

    /// <summary>Builds the project-policy service from its optional collaborators.</summary>
    /// <param name="audit">Audit service reused for one trail and one append discipline (null for the default).</param>
    /// <param name="trust">Trust service reused for one list of signing keys (null for the default).</param>
    public ProjectPolicyService(ProjectAuditService? audit = null, ProjectTrustService? trust = null)
    {
        m_audit = audit ?? new ProjectAuditService();
        m_trust = trust ?? new ProjectTrustService(m_audit);
        // The waiver service gets this instance, so it is built last, after audit and trust are
        // set; it shares the same audit trail and trust list.
        m_waivers = new ProjectWaiverService(m_audit, m_trust, this);
    }

    /// <summary>The waiver service for this project, which grants exceptional rights.</summary>
    public ProjectWaiverService Waivers { get => m_waivers; }

    /// <summary>
    /// The delegation service for this project. It holds the rights one holder has passed on to
    /// another. It is created on first use and shares this service's trust and audit services.
    /// </summary>
    public ProjectDelegationService Delegations
    {
        // Created lazily and kept; every later read returns the same instance.
        get { return m_delegations ?? (m_delegations = new ProjectDelegationService(m_audit, m_trust)); }
    }

    // ── Paths ──

    /// <summary>Absolute path of the policy JSON for a project.</summary>
    public static string PolicyPath(string repoRoot) => Path.Combine(repoRoot, ".peltera", "policy.json");

    // ── History ──

    /// <summary>
    /// Every version of the project's policy that ever existed, oldest first.
    /// <para>There are two sources, deduplicated by content hash and signature:</para>
    /// <list type="bullet">
    ///   <item>the policy's own git history;</item>
    ///   <item>the working tree. If its bytes cannot be read, it is left out of the list.</item>
    /// </list>
    /// <para>Signatures are not verified here.</para>
    /// </summary>
    /// <param name="repoRoot">The local working tree's root. It holds the working tree's policy file and the audit trail.</param>
    /// <param name="gitRepoRoot">The root of the git repository to read this policy's history from. Defaults to <paramref name="repoRoot"/>.</param>
    /// <param name="startCommitSha">The commit before which history is not read. Null means the whole reachable history.</param>
    public PolicyHistory History(string repoRoot, string? gitRepoRoot = null, string? startCommitSha = null)
    {
        Dictionary<string, PolicyVersion> versions = new(StringComparer.Ordinal);
        // Keeps the first version seen for each content hash and signature pair. Git history is
        // added before the working tree, so when the working tree matches a committed version, the
        // commit's time and short sha win over "working tree".
        void add(string json, DateTimeOffset fallbackUtc, string source)
        {
            ProjectPolicy? p;
            // Any parse failure, or a null result, drops that text silently, so one corrupt commit
            // does not hide the rest of the history.
            try { p = ProjectPolicy.FromJson(json); }
            catch (Exception) { p = null; }
            if (p is null)
            {
                return;
            }
            // A re-signed copy of the same content counts as a separate version; unsigned copies
            // of one content share the key "hash|".
            var key = p.ContentHash + "|" + (p.Signature?.Value ?? string.Empty);
            if (!versions.ContainsKey(key))
            {
                // A version's time is its signing time when signed, otherwise the commit time, or
                // "now" for an unsigned working-tree copy.
                versions[key] = new PolicyVersion(p, p.Signature?.SignedUtc ?? fallbackUtc, source);
            }
        }

        foreach (var v in GitFileVersions.OldestFirst(gitRepoRoot ?? repoRoot, startCommitSha, POLICY_GIT_PATH))
        {
            add(v.Text, v.CommittedUtc, v.Sha7);
        }
        var path = PolicyPath(repoRoot);
        if (File.Exists(path))
        {
            try { add(File.ReadAllText(path), DateTimeOffset.UtcNow, "working tree"); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The working-tree file exists but can't be read, so it is left out of the list.
            }
        }

        // When governance was adopted, taken from the audit trail.
        DateTimeOffset? governanceAdoptedUtc = null;
        try
        {
            // Only the first adoption entry counts, so a later re-adoption does not move the
            // recorded start of governance.
            governanceAdoptedUtc = m_audit.Load(repoRoot).Entries
                .FirstOrDefault(e => e.Action == ACTION_GOVERNANCE_ADOPTED)?.TimestampUtc;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // No readable audit trail; the adoption time stays unknown.
        }
        return new PolicyHistory(versions.Values, governanceAdoptedUtc);
    }

    // ── Load ──

    /// <summary>Reads the project's policy and validates its signature if it is present and readable.</summary>
    public LoadedPolicy Load(string repoRoot)
    {
        var path = PolicyPath(repoRoot);
        if (!File.Exists(path))
        {
            // No file is reported as readable and verified, so callers treat it as "no
            // governance", not as a fault.
            return new LoadedPolicy(null, FileExists: false, Readable: true, SignatureOk: true, "No policy file.");
        }

        ProjectPolicy? policy;
        // I/O, access and parse errors, like a null parse result, fall into the unreadable
        // branch below.
        try { policy = ProjectPolicy.FromJson(File.ReadAllText(path)); }
        catch (Exception)
        {
            policy = null;
        }
        if (policy is null)
        {
            // The file is present but unreadable. The caller must treat this as "cannot act",
            // never as "no policy".
            return new LoadedPolicy(null, FileExists: true, Readable: false, SignatureOk: false,
                "The policy file could not be read.");
        }

        if (policy.Signature is null)
        {
            // Unsigned: there is no signer to attribute the policy to.
            return new LoadedPolicy(policy, FileExists: true, Readable: true, SignatureOk: false, "The policy file is not signed.");
        }

        // The signature is judged against this project's trusted keys, with the intent fixed to
        // the policy vocabulary, so a signature made for ordinary history does not verify a
        // policy.
        var verdict = new CompositeSigningService(null, m_trust.Load(repoRoot)).Judge(policy.ContentHash, ToRecord(policy.Signature));
        return new LoadedPolicy(policy, FileExists: true, Readable: true, SignatureOk: verdict.Ok, verdict.Reason);
    }

    // ── Check ──

    /// <summary>
    /// May this user do this, here? The policy is asked first. If it refuses, an active waiver or
    /// an active delegation can still allow the action.
    /// <para>
    /// This method does not record refusals. To record them in the audit trail, use
    /// <see cref="Check(string, ICurrentUser, string, string?)"/>.
    /// </para>
    /// </summary>
    public PolicyDecision Can(string repoRoot, ICurrentUser user, string capability, string? path)
    {
        LoadedPolicy loaded = Load(repoRoot);
        // The order matters: unreadable is reported before unverified, because an unreadable file
        // has no reason from the signature check to show.
        if (loaded.FileExists && !loaded.Readable)
        {
            // Fail closed: a policy that cannot be read must never be treated as no policy.
            return new PolicyDecision(Allowed: false,
                "This project's policy file (.peltera/policy.json) cannot be read. Restore it from the team server or from history before performing governed actions.",
                Capability: capability, RequiredTier: 0, Holders: Array.Empty<string>());
        }
        // With no file at all, SignatureOk is true, so this refusal applies only to a file that
        // is present but unsigned or fails verification.
        if (loaded.FileExists && !loaded.SignatureOk)
        {
            // Fail closed: a policy whose signature is missing or does not verify grants nothing.
            return new PolicyDecision(Allowed: false,
                "This project's policy file (.peltera/policy.json) could not be verified: " + loaded.SignatureReason + " Restore a signed version from the team server or from history before performing governed actions.",
                Capability: capability, RequiredTier: 0, Holders: Array.Empty<string>());
        }

        // A null policy (no file) is passed on as is; what that grants is up to PolicyEvaluator.
        PolicyDecision decision = PolicyEvaluator.Decide(loaded.Policy, user.UserId, user.Tier, capability, path);
        if (decision.Allowed)
        {
            return decision;
        }

        // Waivers are looked up before delegations, so when both apply the decision names the
        // waiver.
        Waiver? waiver = m_waivers.FindActive(repoRoot, user, capability, path);
        if (waiver is not null)
        {
            return PolicyDecision.AllowUnderWaiver(capability, waiver.Id, waiver.Describe());
        }

        // Only the first active delegation is used; any others are not reported.
        Delegation? delegation = Delegations.ActiveFor(repoRoot, loaded.Policy, user.UserId, capability, path, null).FirstOrDefault();
        if (delegation is not null)
        {
            return PolicyDecision.AllowUnderDelegation(capability, delegation.Id, delegation.Describe());
        }

        // When nothing overrides it, the evaluator's original refusal and its reason are returned
        // unchanged.
        return decision;
    }

    /// <summary>Same as <see cref="Can(string, ICurrentUser, string, string?)"/>, and also records a refusal in the audit trail.</summary>
    public PolicyDecision Check(string repoRoot, ICurrentUser user, string capability, string? path)
    {
        PolicyDecision decision = Can(repoRoot, user, capability, path);
        if (!decision.Allowed)
        {
            // The target is the path, or "project" when no path was given, matching the target
            // vocabulary of the other entries.
            m_audit.Append(
                repoRoot, user.DisplayName, ACTION_ACCESS_DENIED, path ?? "project",
                $"{user.DisplayName} was refused '{Capabilities.TitleOf(capability)}'{(path is null ? string.Empty : " on '" + path + "'")}: {decision.Reason}");
        }
        return decision;
    }

    // ── Expiry sweep ──

    /// <summary>Finds every grant in the project's current policy whose <see cref="PolicyGrant.ValidUntil"/> has passed. For each one, it records one <see cref="ACTION_GRANT_EXPIRED"/> per grant per expiry instant, unless that entry already exists. Nothing else is changed. Returns how many expiries this pass newly recorded.</summary>
    public int NoticeExpiredGrants(string repoRoot, DateTimeOffset? nowUtc = null)
    {
        LoadedPolicy loaded = Load(repoRoot);
        if (loaded.Policy is null)
        {
            return 0;
        }
        DateTimeOffset now = nowUtc ?? DateTimeOffset.UtcNow;
        AuditTrail trail = m_audit.Load(repoRoot);
        var noticed = 0;
        // A grant whose ValidUntil equals now is already treated as expired.
        foreach (PolicyGrant grant in loaded.Policy.Grants.Where(g => g.ValidUntil is { } u && u <= now))
        {
            // Minute precision in UTC keys the dedupe: e.g. ValidUntil 2:30:45 at +02:00 gives
            // "…@202x…0030", so re-running the sweep does not add a second entry, while a grant
            // extended to a new instant and expiring again is recorded again.
            var target = $"{grant.UserId}@{grant.Scope ?? "project"}@{grant.ValidUntil!.Value.ToUniversalTime():yyyyMMddHHmm}";
            // The trail is loaded once before the loop; entries appended during this pass are not
            // seen, so two grants with the same user, scope and minute would both be recorded.
            if (trail.Entries.Any(e => e.Action == ACTION_GRANT_EXPIRED && e.Target == target))
            {
                continue;
            }
            m_audit.Append(repoRoot, "PelteRa", ACTION_GRANT_EXPIRED, target,
                $"{grant.DisplayName}'s grant of {PolicyScopes.Rights(grant)}{(grant.Scope is null ? string.Empty : " in " + grant.Scope)} expired on {grant.ValidUntil!.Value.ToUniversalTime():yyyy-MM-dd HH:mm} UTC; the policy still lists it, it no longer counts");
            noticed++;
        }
        return noticed;
    }

    // ── Save ──

    /// <summary>
    /// Writes the policy and signs it with the author's key at the author's current vetted tier.
    /// The adoption of governance, the grant changes and the save itself are recorded in the audit trail.
    /// <para>If there is no readable policy and no trust root, anyone may create the first policy.
    /// If a trust root exists, only the root may create the policy or replace an unreadable or unverified one.
    /// Every other save must come from someone the existing policy allows to edit it.</para>
    /// </summary>
    public ProjectPolicy Save(string repoRoot, ProjectPolicy policy, ICurrentUser user)
    {
        LoadedPolicy existing = Load(repoRoot);
        TrustStore trust = m_trust.Load(repoRoot);
        // An unverified policy is still honoured as the edit authority when no trust root exists,
        // since then there is no key to verify it against.
        if (existing.FileExists && existing.Readable && (existing.SignatureOk || trust.Root is null))
        {
            if (!PolicyEvaluator.Holds(existing.Policy!, user.UserId, "policy.edit"))
            {
                IReadOnlyList<string> holders = PolicyEvaluator.HoldersOf(existing.Policy!, "policy.edit", null);
                throw new PolicyException("Only a holder of 'Edit the policy' can change it. It is held by "
                    + (holders.Count > 0 ? string.Join(", ", holders) : "nobody") + ".");
            }
        }
        else if (trust.Root is not null)
        {
            // There is no readable, verified policy, but the project's trust root is already established.
            // Only the root may create the policy or replace an unreadable or unverified one. An
            // unreadable file is a sync to retry, not an invitation to overwrite.
            if (user.KeyId is null || !trust.IsRoot(user.KeyId))
            {
                // The message names which of three cases blocked the save: no file, a signature
                // that failed to verify, or a file that cannot be read.
                throw new PolicyException(!existing.FileExists
                    ? "Only the project's trust root (" + trust.Root.DisplayName + ") can create its policy."
                    : existing.Readable
                        ? "The policy file's signature could not be verified; only the project's trust root (" + trust.Root.DisplayName + ") can replace it."
                        : "The policy file cannot be read; only the project's trust root (" + trust.Root.DisplayName + ") can replace it.");
            }
        }

        // Validation runs only after the permission check, so an unauthorised user is told about
        // rights, not about the content of the policy.
        Validate(policy);
        // Enroll the author before signing this version.
        m_trust.EnsureEnrolled(repoRoot, user);

        // Signing uses the author's key at the tier held now, so the signature records the vetting
        // in force at save time.
        SignatureRecord record = m_trust.SigningFor(repoRoot, user)
            .Sign(policy.ContentHash, user.DisplayName, POLICY_SIGNING_INTENT, DateTimeOffset.UtcNow);
        var signed = policy with
        {
            Signature = new PolicySignature(record.SignerName, record.Method, record.KeyId, record.SignedUtc, record.Value, record.Vetting),
        };

        var path = PolicyPath(repoRoot);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The file is written before any audit entry; if appending fails, the saved policy remains
        // on disk without its entries.
        File.WriteAllText(path, ProjectPolicy.ToJson(signed));

        // If there was no policy before, record the governance event first. Then record the grants
        // that changed.
        if (existing is null || existing.Policy is null)
        {
            m_audit.Append(repoRoot, user.DisplayName, ACTION_GOVERNANCE_ADOPTED,
                POLICY_SIGNING_INTENT,
                user.DisplayName + " enabled governance for this project; policy enforcement starts here");
        }
        // When there was no readable policy before, every grant in the new policy is diffed
        // against null.
        IReadOnlyList<GrantChange> grantChanges = PolicyDiff.Grants(existing?.Policy, signed);
        foreach (GrantChange change in grantChanges)
        {
            m_audit.Append(repoRoot, user.DisplayName,
                change.Given ? ACTION_GRANT_GIVEN : ACTION_GRANT_REVOKED,
                change.UserId,
                $"{user.DisplayName}: {change.DisplayName} {change.Summary}");
        }

        var changes = PolicyDiff.Describe(existing?.Policy, signed);
        // An empty diff still produces an entry, labelled as the initial policy or as a grants
        // update.
        var summary = changes.Count > 0
            ? string.Join("; ", changes)
            : existing?.Policy is null ? "initial policy" : "grants updated";
        m_audit.Append(repoRoot, user.DisplayName, ACTION_POLICY_CHANGED,
            POLICY_SIGNING_INTENT,
            $"{user.DisplayName} saved the policy ({SigningTiers.Assurance(record.Method, record.Vetting)}): {summary}");
        return signed;
    }

    // Roles and grants may only name capabilities this version knows and roles the policy defines.
    private static void Validate(ProjectPolicy policy)
    {
        foreach (KeyValuePair<string, IReadOnlyList<string>> role in policy.Roles)
        {
            if (string.IsNullOrWhiteSpace(role.Key))
            {
                throw new PolicyException("A role needs a name.");
            }
            var unknown = role.Value.FirstOrDefault(c => !Capabilities.IsKnown(c));
            if (unknown is not null)
            {
                throw new PolicyException("Role '" + role.Key + "' names a capability this version does not know: '" + unknown + "'.");
            }
        }
        foreach (PolicyGrant grant in policy.Grants)
        {
            if (string.IsNullOrWhiteSpace(grant.UserId))
            {
                throw new PolicyException("A grant needs a person (user id).");
            }
            // Role names are matched with the dictionary's own comparer.
            var missing = grant.Roles.FirstOrDefault(r => !policy.Roles.ContainsKey(r));
            if (missing is not null)
            {
                throw new PolicyException(grant.DisplayName + "'s grant names a role the policy does not define: '" + missing + "'.");
            }
            var unknown = grant.Capabilities.FirstOrDefault(c => !Capabilities.IsKnown(c));
            if (unknown is not null)
            {
                throw new PolicyException(grant.DisplayName + "'s grant names a capability this version does not know: '" + unknown + "'.");
            }
        }

        // At least one person must still hold the right to edit the policy over the whole project
        // (no folder scope).
        if (PolicyEvaluator.HoldersOf(policy, "policy.edit", null).Count == 0)
        {
            // This also stops a save that removes the last editor, which would lock everyone out
            // of future changes.
            throw new PolicyException("A policy must keep at least one person holding 'Edit the policy' for the whole project "
                + "(the Owner role, or the capability granted directly without a folder scope).");
        }
    }

    private static SignatureRecord ToRecord(PolicySignature s) =>
        new(s.SignerName, POLICY_SIGNING_INTENT, s.SignedUtc, s.Method, s.Value, s.KeyId, s.Vetting);
}
