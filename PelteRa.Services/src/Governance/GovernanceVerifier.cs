using PelteRa.Assessment.Core.Governance;
using PelteRa.Assessment.Core.Versioning;
using PelteRa.Services.Git;
using PelteRa.Services.Identity;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PelteRa.Services.Governance;

public sealed class GovernanceVerifier
{
    public const string ACTION_VERIFIED = "attestation.verified";
    public const string ACTION_RECORDS_VIOLATION = "records.violation";
    public const string ACTION_AUDIT_CHAIN_BROKEN = "audit.chain_broken";
    public const string ACTION_COMMIT_SIGNATURE_MISSING = "integrity.commit_signature_missing";
    public const string ACTION_COMMIT_SIGNATURE_MISMATCH = "integrity.commit_signature_mismatch";
    public const string ACTION_RECEIPT_MISSING = "integrity.receipt_missing";

    /// <summary>
    /// This is the default number of most recent commits walked for both the signature and the
    /// receipt audits.
    /// </summary>
    public const int COMMITS_INSPECTED = 200;

    private readonly ProjectAuditService m_audit;
    private readonly ProjectTrustService m_trust;
    private readonly ProjectPolicyService m_policy;

    // Used only to enumerate; not changed from here.
    private readonly DocumentLifecycleService m_lifecycleForListing;

    public GovernanceVerifier(ProjectAuditService audit = null, ProjectTrustService trust = null, ProjectPolicyService policy = null)
    {
        m_audit = audit ?? new ProjectAuditService();
        m_trust = trust ?? new ProjectTrustService(m_audit);
        m_policy = policy ?? new ProjectPolicyService(m_audit, m_trust);
        // This instance has no signing service. Its only use is listing records; judging goes
        // through the one built in Verify.
        m_lifecycleForListing = new DocumentLifecycleService(null, m_audit, null);
    }

    /// <summary>
    /// "Verify all seals" for a project: re-checks every sealed baseline against the files on disk
    /// and its sign-offs, every governed document's state, receipt and approvals, the policy and
    /// trust records and their history, waivers, delegations, the signatures of recent commits, the
    /// save records behind changes to governed documents (when <paramref name="judgeReceipts"/> is
    /// set), and the hash chain of the activity log. Findings are recorded once each in the
    /// activity log, and the run itself is recorded too.
    /// </summary>
    public GovernanceReport Verify(string repoRoot, IReadOnlyList<ProjectDocumentRef> documents, ICurrentUser user,
                                   string gitRepoRoot = null, string startCommitSha = null, int commitsInspected = COMMITS_INSPECTED,
                                   string stopBeforeSha = null, bool judgeReceipts = true)
    {
        List<string> lines = new List<string>();
        int findings = 0;
        DateTimeOffset now = DateTimeOffset.UtcNow;
        TrustStore trust = m_trust.Load(repoRoot);
        CompositeSigningService signing = m_trust.SigningFor(repoRoot, user);
        LoadedPolicy loadedPolicy = m_policy.Load(repoRoot);
        PolicyHistory policyHistory = m_policy.History(repoRoot, gitRepoRoot, startCommitSha);
        IReadOnlyList<Waiver> waivers = m_policy.Waivers.List(repoRoot, true);

        // Expired grants are noticed before the trail is loaded. Any entries this call appends are
        // then covered by the chain check and by LogOnce's duplicate test.
        m_policy.NoticeExpiredGrants(repoRoot);
        AuditTrail trail = m_audit.Load(repoRoot);

        // Baselines.
        ProjectVersioningService versioning = new ProjectVersioningService(signing);
        int baselinesVerified = 0;
        int baselinesBroken = 0;
        lines.Add("BASELINES");
        IReadOnlyList<BaselineRecord> baselines = versioning.ListBaselines(repoRoot);
        if (baselines.Count == 0)
        {
            lines.Add("  (none sealed)");
        }
        foreach (BaselineRecord record in baselines)
        {
            try
            {
                IntegrityReport report = versioning.VerifyBaseline(repoRoot, record.Id);
                if (report.Ok)
                {
                    baselinesVerified++;
                }
                else
                {
                    baselinesBroken++;
                }

                lines.Add($"  {(report.Ok ? "INTACT " : "BROKEN ")} '{record.Name}' ({record.Id})");
                if (!report.ManifestHashOk)
                {
                    lines.Add("    - manifest metadata altered since sealing");
                    // The manifest finding is separate from file findings, so a baseline can add
                    // two.
                    findings++;
                }
                if (!report.FilesOk)
                {
                    foreach (FileIntegrity f in report.Files.Where(f => !f.Ok))
                    {
                        lines.Add($"    - {f.Path}: {(f.Actual == null ? "missing" : "modified")}");
                    }
                    // One finding is counted per baseline with bad files, however many files are
                    // listed.
                    findings++;
                }

                BaselineManifest manifest = versioning.LoadManifest(repoRoot, record.Id);
                foreach (SignatureIntegrity s in report.Signatures)
                {
                    ApprovalRecord a = manifest?.Approvals.FirstOrDefault(x => x.Name == s.Signer);
                    string w = a?.WaiverId == null ? string.Empty : $", under waiver {a.WaiverId}";
                    lines.Add($"    - sign-off by {s.Signer} ({SigningTiers.Assurance(a?.Method ?? s.Method, a?.Vetting)}{w}): {(s.Ok ? "verified" : "FAILED — " + (s.Reason ?? "does not verify"))}");
                    if (!s.Ok)
                    {
                        // Each failing sign-off adds its own finding, on top of any policy finding
                        // from CheckHolder.
                        findings++;
                    }
                    if (a != null && manifest != null)
                    {
                        findings += CheckHolder(repoRoot, lines, policyHistory, trust, waivers, a, "baseline.sign", null, $"baseline '{record.Name}'");
                    }
                }
                if (manifest != null && manifest.Approvals.Count > 0)
                {
                    // Baseline rules are judged under the policy in force at the latest sign-off.
                    // A seal collected across a policy change is held to the later version.
                    ProjectPolicy at = policyHistory.At(manifest.Approvals.Max(a => a.SignedUtc)).Policy;
                    PolicyRequirement requirement = at?.RequirementOf("baseline.sign");
                    // If the pending seal has timed out and is withdrawn, rule checks are skipped
                    // for it on this run.
                    if (requirement != null && versioning.ExpirePendingBaseline(repoRoot, manifest, requirement.PendingTimeoutHours, now))
                    {
                        lines.Add($"    - pending seal not completed within {requirement.PendingTimeoutHours} hours: withdrawn, it must start over");
                    }
                    else if (at != null && requirement != null)
                    {
                        foreach (string rule in ProcessRules.AuditSigners(at, requirement, null, manifest.Approvals, manifest.IsSigned,
                                   versioning.SoleContributor(repoRoot, manifest),
                                     (keyId, _) => keyId == null ? null : trust.Find(keyId)?.UserId,
                                     "its seal", "is the only contributor to what changed since the previous baseline"))
                        {
                            lines.Add($"    - VIOLATION {rule}");
                            findings++;
                            LogOnce(repoRoot, trail, user, ACTION_RECORDS_VIOLATION, record.Id + "#rules", $"Verify all seals: baseline '{record.Name}': {rule}");
                        }
                        if (manifest.IsPendingSignatures)
                        {
                            lines.Add($"    - pending: {manifest.Approvals.Count} of {manifest.RequiredApprovals} signatures collected; not a sealed baseline yet");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A baseline that throws while being checked counts both as broken and as a
                // finding.
                baselinesBroken++;
                findings++;
                lines.Add($"  NOT CHECKED '{record.Name}' ({record.Id}): {e.Message}");
            }
        }

        // Lifecycle records.
        lines.Add(string.Empty);
        lines.Add("GOVERNED DOCUMENTS");
        DocumentLifecycleService lifecycle = new DocumentLifecycleService(signing, m_audit, null);
        IReadOnlyList<DocumentLifecycleRecord> records = m_lifecycleForListing.ListRecords(repoRoot);
        if (records.Count == 0)
        {
            lines.Add("  (no lifecycle records)");
        }
        foreach (DocumentLifecycleRecord stored in records)
        {
            ProjectDocumentRef doc = documents.FirstOrDefault(d => PathsEqual(d.ProjectRelativePath, stored.Path));
            // Lifecycle records are matched to documents by normalized path first. The document id
            // is only a fallback.
            if (doc == null)
            {
                // The file is gone, but its lifecycle record was not: look for the document by the
                // identity it was issued, because a move across the project is a natural thing to
                // do outside PelteRa and a different thing from deleting the approval history.
                ProjectDocumentRef moved = stored.DocumentId is Guid id
                    ? documents.FirstOrDefault(d => d.DocumentId == id)
                    : null;
                if (moved != null)
                {
                    lines.Add($"  RELOCATED '{stored.Path}' is now '{moved.ProjectRelativePath}' (same document); its record was not moved with it");
                    LogOnce(repoRoot, trail, user, "integrity.document_relocated", stored.Path, $"'{stored.Path}' was moved outside PelteRa to '{moved.ProjectRelativePath}'; its lifecycle record stayed behind");
                }
                else
                {
                    lines.Add($"  MISSING '{stored.Path}': the file is gone and no document with its identity remains in the project");
                    LogOnce(repoRoot, trail, user, "integrity.document_missing", stored.Path, $"'{stored.Path}' is gone; its lifecycle record ({stored.State}, {stored.Approvals.Count} approval(s)) remains");
                }
                // A relocated document still counts as a finding and skips all further checks. Its
                // record sits under the old path.
                findings++;
                continue;
            }
            // Resolve first: it reports an external edit it finds, and the record is reloaded so
            // the audit below sees the bytes as they now are.
            EffectiveLifecycle effective = lifecycle.Resolve(repoRoot, stored.Path, doc.FullPath, user.DisplayName);
            // Resolve may record an external edit and rewrite the lifecycle record. Reloading here
            // makes the receipt and approval checks below see that rewrite. If nothing is stored,
            // the listed record is used instead.
            DocumentLifecycleRecord current = lifecycle.Load(repoRoot, stored.Path) ?? stored;
            string state = effective.State.ToString();
            lines.Add($"  {stored.Path}: {state}{(effective.ApprovalInvalidated ? " (approval invalidated by a later edit)" : string.Empty)}");

            // A receipt is judged only when the record has a last-known hash to check it against.
            if (current.Receipt is SaveReceipt receipt && current.LastKnownHash != null)
            {
                SignatureVerdict verdict = signing.Judge(current.LastKnownHash, DocumentLifecycle.ToSignature(receipt));
                if (verdict.Ok)
                {
                    lines.Add($"    - last saved by {receipt.Actor} ({SigningTiers.Assurance(receipt.Method, receipt.Vetting)}), receipt verified");
                }
                else
                {
                    lines.Add($"    - RECEIPT FAILED: the last save is recorded as {receipt.Actor}'s, but its receipt does not verify — {verdict.Reason}");
                    findings++;
                }
            }
            if (current.UnattributedChangeUtc is DateTimeOffset changed)
            {
                lines.Add($"    - changed outside PelteRa ({changed.ToUniversalTime():yyyy-MM-dd HH:mm} UTC), not saved here since: attributed to nobody");
                findings++;
            }
            if (current.Approvals.Count > 0)
            {
                bool manifestOk = DocumentLifecycle.VerifyApprovals(current, signing);
                foreach (ApprovalRecord a in current.Approvals)
                {
                    SignatureVerdict verdict = signing.Judge(current.ContentSha256, DocumentLifecycle.ToSignature(a));
                    string w = a.WaiverId == null ? string.Empty : $", under waiver {a.WaiverId}";
                    string d = a.DelegationId == null ? string.Empty : $", acting under {a.DelegationId}";
                    lines.Add($"    - {a.Role} {a.Name} ({SigningTiers.Assurance(a.Method, a.Vetting)}{w}{d}): {(verdict.Ok ? "verified" : "FAILED — " + verdict.Reason)}");
                    if (!verdict.Ok)
                    {
                        findings++;
                    }
                    findings += CheckHolder(repoRoot, lines, policyHistory, trust, waivers, a, "review.approve", current.Path, $"'{stored.Path}'");
                }
                // This note appears only when the combined approval check fails while every
                // approval verifies on its own.
                if (!manifestOk && current.Approvals.All(a => signing.Verify(current.ContentSha256, DocumentLifecycle.ToSignature(a))))
                {
                    lines.Add("    - (approvals verify individually)");
                }

                // As with baselines, the latest approval's time picks the policy the document's
                // rules are judged under.
                ProjectPolicy at = policyHistory.At(current.Approvals.Max(a => a.SignedUtc)).Policy;
                PolicyRequirement approval = at?.RequirementOf("review.approve");
                if (approval != null && lifecycle.ExpirePending(repoRoot, current, approval.PendingTimeoutHours, now))
                {
                    lines.Add($"    - pending approval not completed within {approval.PendingTimeoutHours} hours: withdrawn, it must start over");
                    // ExpirePending has just withdrawn the pending approval on disk. The record is
                    // reloaded so current matches what was written.
                    current = lifecycle.Load(repoRoot, stored.Path) ?? current;
                }
                else if (at != null && approval != null)
                {
                    foreach (string rule in ProcessRules.Audit(at, approval, current.Path, current,
                                                                (keyId, _) => keyId == null ? null : trust.Find(keyId)?.UserId))
                    {
                        lines.Add($"    - VIOLATION {rule}");
                        findings++;
                        LogOnce(repoRoot, trail, user, ACTION_RECORDS_VIOLATION, current.Path + "#rules", $"Verify all seals: '{current.Path}': {rule}");
                    }
                    // A missing RequiredApprovals is treated as 1, and then no progress line is
                    // shown.
                    if (current.State == EDocumentState.InReview && (current.RequiredApprovals ?? 1) > 1)
                    {
                        lines.Add($"    - pending: {current.Approvals.Count} of {current.RequiredApprovals} signatures collected");
                    }
                }
            }
        }

        // Signatures recorded while a waiver was in force are the exceptions a project signs
        // with its eyes open; listing them lets an auditor see how many of an approval's
        // signatures a policy had to be set aside to collect.
        List<string> waived = new List<string>();
        foreach (DocumentLifecycleRecord record in records)
        {
            foreach (ApprovalRecord a in record.Approvals.Where(a => a.WaiverId != null))
            {
                waived.Add($"  {record.Path}: {a.Role} {a.Name} under {DescribeWaiver(waivers, a.WaiverId)}");
            }
        }
        foreach (BaselineRecord record in baselines)
        {
            // Manifests are loaded again here. A baseline whose manifest cannot be loaded
            // contributes no waived signatures.
            foreach (ApprovalRecord a in (versioning.LoadManifest(repoRoot, record.Id)?.Approvals ?? Array.Empty<ApprovalRecord>()).Where(a => a.WaiverId != null))
            {
                waived.Add($"  baseline '{record.Name}': {a.Role} {a.Name} under {DescribeWaiver(waivers, a.WaiverId)}");
            }
        }
        lines.Add(string.Empty);
        lines.Add("RECORDS MADE UNDER A WAIVER");
        if (waived.Count == 0)
        {
            lines.Add("  (none)");
        }
        else
        {
            lines.AddRange(waived);
        }

        // Policy, trust, history.
        lines.Add(string.Empty);
        lines.Add("POLICY AND TRUST");
        // A missing policy file is not a finding. An unreadable one is.
        if (!loadedPolicy.FileExists)
        {
            lines.Add("  No policy: everyone may do everything, as before governance.");
        }
        else if (!loadedPolicy.Readable)
        {
            lines.Add("  POLICY FILE UNREADABLE: governed actions are refused until it is restored");
            findings++;
        }
        else
        {
            lines.Add($"  Policy: {loadedPolicy.Policy.Grants.Count} grant(s), {loadedPolicy.Policy.Roles.Count} role(s), last saved by {loadedPolicy.Policy.Signature?.SignerName ?? "unknown"}");
            if (!loadedPolicy.SignatureOk)
            {
                lines.Add($"  POLICY SIGNATURE: {loadedPolicy.SignatureReason}");
                findings++;
            }
            else
            {
                lines.Add("  Policy signature verified");
            }
        }
        // Every policy version in the project's Git history, each judged by what next changed it.
        if (policyHistory.Versions.Count > 0)
        {
            lines.Add($"  Policy history: {policyHistory.Versions.Count} version(s) on record" +
                $"{(policyHistory.AdoptedUtc is DateTimeOffset adopted ? $", governance enabled {adopted.ToUniversalTime():yyyy-MM-dd HH:mm} UTC" : string.Empty)}");
            foreach (PolicyVersionVerdict verdict in policyHistory.Judge(trust))
            {
                string when = $"{verdict.Version.AsOfUtc.ToUniversalTime():yyyy-MM-dd HH:mm} UTC ({verdict.Version.Source})";
                if (verdict.Ok)
                {
                    lines.Add($"    - {when}: {verdict.Reason}");
                }
                else
                {
                    lines.Add($"    - POLICY CHANGE NOT AUTHORIZED {when}: {verdict.Reason}");
                    findings++;
                    // The first 12 characters of the policy content hash name the version in the
                    // log target. This needs a ContentHash of at least 12 characters, or the range
                    // throws.
                    LogOnce(repoRoot, trail, user, ACTION_RECORDS_VIOLATION, "policy@" + verdict.Version.Policy.ContentHash[..12], $"Verify all seals: the policy version of {when} is not a legitimate change: {verdict.Reason}");
                }
            }
        }

        lines.Add($"  Trust records: {trust.Keys.Count} key(s), {trust.Revocations.Count} revocation(s)" +
                  (trust.Root == null ? ", no trust root yet" : $", root {trust.Root.DisplayName}"));
        foreach (string finding in trust.Findings)
        {
            lines.Add($"  TRUST: {finding}");
            findings++;
        }
        // The held trust root against the roots the Git history carries: each must be this root
        // or a later one a predecessor endorsed, and the newest must be the one held here.
        lines.Add($"  Trust root chain: {RootChain.Describe(trust.Root)}");
        // Each root found in Git history is judged against the root held now. Each unauthorized
        // one is logged once under its source.
        foreach (RootVerdict verdict in RootChain.Continuity(m_trust.RootHistory(repoRoot, gitRepoRoot, startCommitSha), trust.Root))
        {
            if (verdict.Ok)
            {
                lines.Add($"    - {verdict.Version.Source}: {verdict.Reason}");
            }
            else
            {
                lines.Add($"    - ROOT CHANGE NOT AUTHORIZED ({verdict.Version.Source}): {verdict.Reason}");
                findings++;
                LogOnce(repoRoot, trail, user, ACTION_RECORDS_VIOLATION, "root@" + verdict.Version.Source, $"Verify all seals: the trust root recorded in {verdict.Version.Source} is not in the current chain: {verdict.Reason}");
            }
        }
        int pending = waivers.Count(w => w.State == EWaiverState.Pending);
        int active = waivers.Count(w => WaiverRules.IsActive(w, now));
        lines.Add($"  Waivers: {waivers.Count} total, {pending} pending, {active} active");

        // Each step is judged under the policy that was in force for it: a request and its
        // approvals happen on their own days, and a policy change in between is exactly what
        // late recording is.
        int waiverVersions = 0;
        int waiverVersionsBroken = 0;
        foreach (Waiver waiver in waivers)
        {
            foreach (WaiverVerdict v in policyHistory.Judge(waiver, trust))
            {
                waiverVersions++;
                if (!v.Ok)
                {
                    waiverVersionsBroken++;
                    lines.Add($"  WAIVER {waiver.Id} {v.Step.ToUpperInvariant()} NOT AUTHORIZED: {v.Reason}");
                    findings++;
                    LogOnce(repoRoot, trail, user, ACTION_RECORDS_VIOLATION, "waiver " + waiver.Id + " " + v.Step, $"Verify all seals: waiver {waiver.Id}'s {v.Step} is not legitimate: {v.Reason}");
                }
            }
        }
        if (waiverVersions > 0)
        {
            lines.Add($"  Waiver decisions and revocations judged under the policy of their time: {waiverVersions}, {waiverVersionsBroken} not authorized");
        }

        // The count of active links includes only keys not issued by another key.
        if (trust.Keys.Count(k => k.ClmsLink != null) > 0 || trust.ClmsLinkVets)
        {
            lines.Add($"  CLMS links: {trust.Keys.Count(k => k.ClmsLink != null)} on record, {trust.Keys.Count(k => k.IssuedByKeyId == null && trust.ActiveClmsLink(k) != null)} active" +
                      (trust.ClmsLinkVets ? "; a self-reported seat link counts as site-manager-vetted here (policy)" : "; counted as vetting only where the trust root cites one"));
        }
        IReadOnlyList<Delegation> delegations = m_policy.Delegations.List(repoRoot);
        lines.Add($"  Delegations: {delegations.Count} total, {delegations.Count(d => DelegationRules.IsActive(d, now))} active");
        foreach (Delegation delegation in delegations)
        {
            (bool authentic, string reason) = m_policy.Delegations.Judge(repoRoot, delegation, trust);
            if (!authentic)
            {
                lines.Add($"  DELEGATION {delegation.Id} NOT AUTHENTIC: {reason}");
                findings++;
                LogOnce(repoRoot, trail, user, ACTION_RECORDS_VIOLATION, $"delegation {delegation.Id}", $"Verify all seals: delegation {delegation.Id} is not legitimate: {reason}");
            }
        }

        // Commits: every commit of the checked-out branch, judged under the policy of its own
        // time, not the policy as it stands this instant.
        lines.Add(string.Empty);
        lines.Add("COMMITS");
        // Commits default to the working repository when no separate Git root is given. The
        // current policy is passed only for the "Requirement now" line.
        findings += AuditCommits(repoRoot, gitRepoRoot ?? repoRoot, startCommitSha, commitsInspected, lines, trust, loadedPolicy.Policy, policyHistory, documents, records, user);

        // What the Git history shows about governed documents: every change must be accompanied
        // by a valid save record, and each save is judged by who the policy put its name on that
        // day and by whether the waiver it names covers it.
        if (judgeReceipts)
        {
            lines.Add(string.Empty);
            lines.Add("CHANGES TO GOVERNED DOCUMENTS");
            string stopBefore = stopBeforeSha;
            // An explicit stopBeforeSha takes precedence, and adoption is looked up only when none
            // was given.
            if (stopBefore == null && AdoptionCommit(gitRepoRoot ?? repoRoot, policyHistory) is var (adoptedSha, parentSha, adopted))
            {
                // The walk stops before the adoption commit's parent, not the adoption commit, so
                // the commit that introduced the policy is still judged. For a root commit the
                // parent is null, and the walk is then limited only by commitsInspected.
                stopBefore = parentSha;
                lines.Add($"  Governance was adopted at commit {adoptedSha} ({adopted:yyyy-MM-dd}); changes before it were made under no policy and are not judged");
            }
            findings += AuditReceipts(repoRoot, gitRepoRoot ?? repoRoot, startCommitSha, stopBefore, commitsInspected, lines, trust, waivers, user);
        }

        // The activity log itself last.
        (bool auditOk, long? brokenAt) = trail.Verify();
        lines.Add(string.Empty);
        lines.Add("ACTIVITY LOG");
        if (auditOk)
        {
            lines.Add($"  {trail.Entries.Count} entries, chain intact");
        }
        else
        {
            lines.Add($"  CHAIN BROKEN at entry #{brokenAt}: entries from there on cannot be trusted");
            findings++;
            LogOnce(repoRoot, trail, user, ACTION_AUDIT_CHAIN_BROKEN, "activity-log", $"The activity log chain is broken at entry #{brokenAt}");
        }

        string summary = $"Seals: {baselinesVerified} verified, {baselinesBroken} broken; {records.Count} governed document(s); " +
                        (findings == 0 ? "no findings." : $"{findings} finding(s) need attention.");
        // The run is always recorded, even with no findings. This entry is appended after the
        // chain check, so it is not covered by this run's check.
        m_audit.Append(repoRoot, user.DisplayName, ACTION_VERIFIED, "project",
            $"{user.DisplayName} ran Verify all seals — {summary}");

        // The summary is placed at the top, followed by a blank line, once all counts are final.
        lines.Insert(0, summary);
        lines.Insert(1, string.Empty);
        return new GovernanceReport(summary, lines, findings, baselinesVerified, baselinesBroken);
    }

    /// <summary>
    /// Every commit on the project's own history, judged under the policy that stood when it was
    /// made: that is how an unsigned commit made before the requirement was switched on stays
    /// unsigned, and how one made while it stood is required to verify.
    ///
    /// Only the <paramref name="commitsInspected"/> most recent commits are walked, so
    /// <paramref name="startCommitSha"/> lets a repeated audit start where the last one did:
    /// every commit at or before that one is assumed to have verified (see
    /// <see cref="SignedCommits.Audit"/>).
    /// </summary>
    private int AuditCommits(string repoRoot, string gitRepoRoot, string startCommitSha, int commitsInspected, List<string> lines, TrustStore trust, ProjectPolicy policy, PolicyHistory history, IReadOnlyList<ProjectDocumentRef> documents, IReadOnlyList<DocumentLifecycleRecord> records, ICurrentUser user)
    {
        // One judgment per commit when policy changed several times in the visible history.
        string requirementAt(DateTimeOffset whenUtc)
        {
            return history.At(whenUtc).Policy?.SignedCommitsRequirement ?? "off";
        }
        // A missing policy or a missing setting counts as "off".
        string requirementNow = policy?.SignedCommitsRequirement ?? "off";

        // Under "governed", only commits that touch a governed path — or the governance record
        // itself — are required to be signed; every .peltera/ path always is.
        HashSet<string> governed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (DocumentLifecycleRecord r in records)
        {
            ProjectDocumentRef d = documents.FirstOrDefault(d => PathsEqual(d.ProjectRelativePath, r.Path));
            // Records whose document is no longer present add no governed path.
            if (d != null)
            {
                governed.Add(Path.GetRelativePath(repoRoot, d.FullPath).Replace('\\', '/'));
            }
        }

        IReadOnlyList<CommitSignatureVerdict> verdicts;
        try
        {
            verdicts = SignedCommits.Audit(gitRepoRoot, trust,
                (repo, commit) => requirementAt(commit.Committer.When.AddSeconds(1)) switch
                {
                    "all" => true,
                    "governed" => SignedCommits.TouchesGovernedPaths(repo, commit, path => path.StartsWith(".peltera/", StringComparison.OrdinalIgnoreCase) || governed.Contains(path)),
                    _ => false,
                },
                commitsInspected, startCommitSha);
        }
        catch (Exception e)
        {
            lines.Add("  (commits not inspected: " + e.Message + ")");
            return 0;
        }
        int findings = 0;
        int verified = 0;
        int unsigned = 0;
        int mismatched = 0;
        foreach (CommitSignatureVerdict c in verdicts)
        {
            if (c.Ok)
            {
                verified++;
                continue;
            }
            string line = $"  {c.Sha[..7]} {c.WhenUtc.ToUniversalTime():yyyy-MM-dd} '{c.Summary}' by {c.Author}: {c.Reason}";
            if (!c.Signed)
            {
                unsigned++;
                // The slice drops the first of the two leading spaces in line. The tag then sits
                // at the usual two-space indent, followed by one space and the commit text.
                lines.Add("  UNSIGNED" + line[1..]);
                LogOnce(repoRoot, m_audit.Load(repoRoot), user, ACTION_COMMIT_SIGNATURE_MISSING, c.Sha, $"Commit {c.Sha[..7]} ('{c.Summary}') is not signed although the policy requires it");
            }
            else
            {
                mismatched++;
                lines.Add("  MISMATCH" + line[1..]);
                LogOnce(repoRoot, m_audit.Load(repoRoot), user, ACTION_COMMIT_SIGNATURE_MISMATCH, c.Sha, $"Commit {c.Sha[..7]} ('{c.Summary}'): {c.Reason}");
            }
            findings++;
        }
        // The summary line goes above the UNSIGNED and MISMATCH lines this method just added.
        // Verified commits add no lines, so those lines are exactly the last unsigned + mismatched
        // entries. The summary cannot be written first because the counts are only known after the
        // loop.
        lines.Insert(lines.Count - (unsigned + mismatched),
            $"  Requirement now: {requirementNow}, each commit judged under the policy in force when it was made; of the last {commitsInspected} commits: {verified} verified" +
            (requirementNow == "off" ? " (unsigned commits not required, not listed)" : $", {unsigned} unsigned, {mismatched} not verifying"));
        return findings;
    }

    /// <summary>
    /// The project's own adoption (the commit its policy first appears at) and that commit's
    /// single parent. Nothing in it predates that: a change made before governance existed has
    /// <b>no record at all</b>, not a record it never verified as, and finding that absence is not
    /// a violation. So a receipt audit walks only from the parent, and everything made after sees
    /// the record it is judged by.
    /// </summary>
    private static (string Sha, string ParentSha, DateTimeOffset Adopted)? AdoptionCommit(string gitRepoRoot, PolicyHistory history)
    {
        // The earliest committed policy version is the one used. Its Source is taken to be a
        // commit sha.
        PolicyVersion first = history.Versions.FirstOrDefault(v => v.Source != "working tree");
        if (first == null)
        {
            return null;
        }
        try
        {
            if (!LibGit2Sharp.Repository.IsValid(gitRepoRoot))
            {
                return null;
            }
            using LibGit2Sharp.Repository repo = new LibGit2Sharp.Repository(gitRepoRoot);
            // If the source does not resolve to a commit, there is no known adoption point and
            // receipts are walked without a lower bound.
            if (repo.Lookup(first.Source) is not LibGit2Sharp.Commit c)
            {
                return null;
            }
            // The adoption time is the committer time in UTC. The parent is null for a root
            // commit.
            return (first.Source, c.Parents.FirstOrDefault()?.Sha, c.Committer.When.ToUniversalTime());
        }
        catch (Exception e) when (e is LibGit2Sharp.LibGit2SharpException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private int AuditReceipts(string repoRoot, string gitRepoRoot, string startCommitSha, string stopBeforeSha, int commitsInspected, List<string> lines, TrustStore trust, IReadOnlyList<Waiver> waivers, ICurrentUser user)
    {
        IReadOnlyList<ReceiptVerdict> verdicts;
        try
        {
            verdicts = CommitReceipts.Judge(gitRepoRoot, startCommitSha, stopBeforeSha, commitsInspected, trust, waivers, out int inspected);
            // The stop sha is shortened to at most 7 characters, and Math.Min keeps a shorter
            // value from throwing.
            lines.Add($"  {inspected} commit(s) inspected" + (stopBeforeSha != null ? " after " + stopBeforeSha[..Math.Min(7, stopBeforeSha.Length)] : string.Empty) + $": {verdicts.Count} change(s) to governed documents, {verdicts.Count(v => !v.Ok)} without a valid receipt");
        }
        catch (Exception e)
        {
            lines.Add("  (changes not inspected: " + e.Message + ")");
            return 0;
        }
        int findings = 0;
        foreach (ReceiptVerdict v in verdicts)
        {
            string line = $"{v.Sha} {v.WhenUtc.ToUniversalTime():yyyy-MM-dd} '{v.Summary}' by {v.Author}: {v.Path}: {v.Reason}";
            if (v.Ok)
            {
                lines.Add("  " + line);
            }
            else
            {
                lines.Add("  NO RECEIPT " + line);
                findings++;
                LogOnce(repoRoot, m_audit.Load(repoRoot), user, ACTION_RECEIPT_MISSING, v.Sha + ":" + v.Path, $"Commit {v.Sha} ('{v.Summary}') changed '{v.Path}' without a valid save record: {v.Reason}");
            }
        }
        return findings;
    }

    /// <summary>Judges a signer against the policy in force at the moment of their signature, which is how an approval recorded years after the change still answers for what holding it meant then.</summary>
    private int CheckHolder(string repoRoot, List<string> lines, PolicyHistory history, TrustStore trust, IReadOnlyList<Waiver> waivers, ApprovalRecord a, string capability, string path, string what)
    {
        PolicyInForce inForce = history.At(a.SignedUtc);
        ProjectPolicy version = inForce.Policy;
        if (version == null)
        {
            // With no policy at that moment, there is nothing to hold the signer to and no
            // finding.
            return 0;
        }
        // When the policy in force was assumed rather than found on record, the finding is tagged
        // "VIOLATION?" so it reads as uncertain.
        string tag = inForce.Assumed ? "VIOLATION?" : "VIOLATION";
        // The signer is identified by the key's owner first. When there is no key or it is
        // unknown, the first grant whose display name matches exactly (ordinal comparison) is
        // used.
        string userId = a.KeyId == null ? null : trust.Find(a.KeyId)?.UserId;
        userId ??= version.Grants.FirstOrDefault(g => string.Equals(g.DisplayName, a.Name, StringComparison.Ordinal))?.UserId;
        // A signer who held the capability at the moment of signing needs no delegation or waiver,
        // and nothing is reported.
        if (userId != null && PolicyEvaluator.Holds(version, userId, capability, path, a.SignedUtc))
        {
            return 0;
        }
        // By own rights or through a covering waiver, at that moment.
        if (a.DelegationId != null)
        {
            Delegation delegation = m_policy.Delegations.Find(repoRoot, a.DelegationId);
            // With a known user id, the delegate must match by id, ignoring case. Without one, it
            // must match by exact display name.
            bool named = delegation != null && (userId != null ? string.Equals(delegation.DelegateId, userId, StringComparison.OrdinalIgnoreCase) : string.Equals(delegation.DelegateName, a.Name, StringComparison.Ordinal));
            if (delegation != null && named && m_policy.Delegations.Judge(repoRoot, delegation, trust).ok && DelegationEvaluator.Covering(version, new[] { delegation }, delegation.DelegateId, capability, path, a.SignedUtc).Count > 0)
            {
                return 0;
            }
            lines.Add($"    - {tag} {a.Name} signed {what} under {a.DelegationId}, which did not cover it then: the delegator did not hold " +
                      $"'{Capabilities.TitleOf(capability)}' there at the time, or the delegation was not in force");
        }
        else if (a.WaiverId != null)
        {
            Waiver w = waivers.FirstOrDefault(x => x.Id == a.WaiverId);
            // A revocation takes effect when its decision is recorded, not on the day it was
            // sought: an approval before that date was covered by it, as one before the expiry
            // was, and one before the grant was not.
            bool inForceThen = w != null && (w.State is EWaiverState.Granted or EWaiverState.Consumed or EWaiverState.Revoked or EWaiverState.Expired)
                               && w.DecidedUtc <= a.SignedUtc && (w.RevokedUtc is not { } revoked || revoked > a.SignedUtc) && (w.ExpiresUtc is not { } expires || expires > a.SignedUtc);
            // The waiver must be requested by the signer under the same name, for the same
            // capability. Its path and holder coverage is checked only when a user id is known.
            if (inForceThen && string.Equals(w.RequesterName, a.Name, StringComparison.Ordinal) && w.Capability == capability && (userId == null || WaiverRules.Covers(w, userId, capability, path)))
            {
                return 0;
            }
            lines.Add($"    - {tag} {a.Name} signed {what} under waiver {a.WaiverId}, which does not cover it");
        }
        else
        {
            lines.Add($"    - {tag} {a.Name} did not hold '{Capabilities.TitleOf(capability)}' for {what} under the {inForce.Basis} and signed without a waiver");
        }
        // This entry is appended directly with "PelteRa" as the actor, not through LogOnce. The
        // target is the document path, or the description when there is no path.
        m_audit.Append(repoRoot, "PelteRa", ACTION_RECORDS_VIOLATION, path ?? what, $"Verify all seals: {a.Name}'s sign-off on {what} is not covered by the {inForce.Basis} or a waiver");
        // Each uncovered signature counts as exactly one finding, whichever branch reported it.
        return 1;
    }

    private static string DescribeWaiver(IReadOnlyList<Waiver> waivers, string id)
    {
        // A waiver id with no matching record is still listed, marked as not found.
        return waivers.FirstOrDefault(w => w.Id == id)?.Describe() ?? "waiver " + id + " (record not found)";
    }

    private void LogOnce(string repoRoot, AuditTrail trail, ICurrentUser user, string action, string target, string summary)
    {
        // A finding counts as already logged when an entry with the same action and target exists,
        // with target compared case-insensitively. Repeated runs therefore add nothing for a known
        // finding. Each caller builds the target key, for example a baseline id plus "#rules", a
        // commit sha, or sha:path.
        if (trail.Entries.Any(e => e.Action == action && string.Equals(e.Target, target, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }
        m_audit.Append(repoRoot, user.DisplayName, action, target, summary);
    }

    private static bool PathsEqual(string a, string b)
    {
        // Backslashes and forward slashes compare equal, outer slashes are ignored, and case is
        // ignored, so "docs\A.md" matches "/docs/a.md".
        return string.Equals(a.Replace('\\', '/').Trim('/'), b.Replace('\\', '/').Trim('/'), StringComparison.OrdinalIgnoreCase);
    }
}
