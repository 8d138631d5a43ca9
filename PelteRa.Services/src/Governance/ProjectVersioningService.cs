using System.Security.Cryptography;
using PelteRa.Assessment.Core.Governance;
using PelteRa.Assessment.Core.Versioning;
using PelteRa.Services.Git;

namespace PelteRa.Services.Governance;

/// <summary>
/// Names, seals and checks the safety baseline of a project (ADR-0040). A baseline is a
/// named collection of professional records — one record today, several as the record
/// families are modelled — that together describe the professional's understanding of the
/// project's safety. The seal is computed from the members' content, because the records do
/// not embed their own hash in a place that would not move.
///
/// Tagging the commit is not sufficient for a safety baseline: revision control protects the
/// source from change; the seal protects the record from being denied. The tag is kept as a
/// navigation convenience, not as the integrity mechanism.
/// </summary>
public sealed class ProjectVersioningService
{
    private readonly ISigningService m_signing;
    private readonly IGitBaselineService m_baselines;
    private readonly IGitHistoryService m_history;
    private readonly ProjectAuditService m_audit = new();

    public ProjectVersioningService(
        ISigningService? signing = null,
        IGitBaselineService? baselines = null,
        IGitHistoryService? history = null)
    {
        m_signing = signing ?? new ClaimedSigningService();
        m_baselines = baselines ?? new GitBaselineService();
        m_history = history ?? new GitHistoryService();
    }

    public static string BaselinesDir(string repoRoot) => Path.Combine(repoRoot, ".peltera", "baselines");

    public static string ManifestPath(string repoRoot, string id) => Path.Combine(BaselinesDir(repoRoot), id + ".json");

    // ----- baselines ---------------------------------------------------------

    /// <summary>
    /// Builds a baseline from the current content of the given files, writes the manifest,
    /// records the action in the governance audit log and (optionally) tags the commit.
    /// </summary>
    public BaselineManifest CreateBaseline(
        string repoRoot,
        string name,
        string scope,
        IReadOnlyList<string> relativeFiles,
        string author,
        bool tag = true,
        string? description = null)
    {
        // The id combines the UTC second with four hex digits of a fresh GUID, for example
        // BL-20240101-120000-a3f9, so two baselines created in the same second almost never share
        // a manifest file name.
        string id = $"BL-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..4]}";
        string? headSha = TryHeadSha(repoRoot);

        // Paths are stored with forward slashes so manifests compare the same across platforms.
        // Files that do not exist are silently left out of the baseline, not reported.
        var files = relativeFiles
            .Select(rel => (Path: rel.Replace('\\', '/'), Bytes: ReadAllBytes(repoRoot, rel)))
            .Where(f => f.Bytes != null)
            .Select(f => (f.Path, f.Bytes!));

        BaselineManifest manifest = BaselineManifestBuilder.Build(id, name, scope, author, headSha, files, DateTimeOffset.UtcNow);
        WriteManifest(repoRoot, manifest);

        var baselineScope = BaselineScope.Parse(scope);
        string summary = $"Created baseline '{name}' ({baselineScope.Description})"
                       + (string.IsNullOrWhiteSpace(description) ? string.Empty : " — " + description.Trim());
        // The audit entry is written after the manifest, so it can cite the manifest hash that was
        // actually saved.
        m_audit.Append(repoRoot, author, "baseline.created", id, summary, headSha, manifest.ManifestSha256);

        if (tag)
        {
            // Tag failure is swallowed: the manifest already written is the integrity record, and
            // the tag only aids navigation.
            try { m_baselines.CreateAnnotatedBaseline(repoRoot, "baseline/" + id, name); }
            catch { /* the manifest and the manifest hash already anchor the seal */ }
        }
        return manifest;
    }

    /// <summary>
    /// Records one professional's countersignature against the baseline and writes the
    /// audit trail.
    /// </summary>
    /// <param name="requiredSigners">
    /// How many signatures the seal must carry (ADR-0042): 1 for personnel check-in and the
    /// decisions that have always been single-signed, 2 where a second professional must
    /// check the work — a released baseline, an acceptance decision.
    /// </param>
    public BaselineManifest SignBaseline(
        string repoRoot, string baselineId, string role, string signerName,
        string intent, string? waiverId = null, int requiredSigners = 1,
        string? delegationId = null)
    {
        var manifest = LoadManifest(repoRoot, baselineId)
            ?? throw new InvalidOperationException($"Baseline '{baselineId}' not found.");

        // The signature covers the manifest hash, which is computed from the members' content, so
        // a later change to any member no longer matches the seal.
        var signature = m_signing.Sign(manifest.ManifestSha256, signerName, intent, DateTimeOffset.UtcNow);
        var record = DocumentLifecycle.ToApproval(role, signature) with { WaiverId = waiverId, DelegationId = delegationId };
        manifest = BaselineManifestBuilder.WithApproval(manifest, record, requiredSigners);
        WriteManifest(repoRoot, manifest);

        // Manifests without a recorded requirement are treated as single-signature, and the
        // progress text is shown only when more than one signature is required.
        int required = manifest.RequiredApprovals ?? 1;
        string progress = required > 1 ? $" ({manifest.Approvals.Count} of {required} signatures)" : string.Empty;

        // Only a complete seal is logged as an approval; an incomplete one is logged as an added
        // signature so the log never claims an approval the manifest does not yet hold.
        if (manifest.IsSigned)
        {
            string detail = $"{role} {signerName} approved baseline '{manifest.Name}' — "
                          + SigningTiers.Assurance(signature.Method, signature.Vetting)
                          + (waiverId == null ? string.Empty : $", under waiver {waiverId}");
            detail += (delegationId == null ? string.Empty : $", acting under {delegationId}") + progress;
            m_audit.Append(repoRoot, signerName, "baseline.approved",
                baselineId, detail, manifest.GitCommit, manifest.ManifestSha256);
        }
        else
        {
            // ADR-0043: the first of several signatures is a record of its own. It is not yet
            // an approval of the baseline, so it is not recorded as one — but it must precede
            // the seal in the chain, or the audit log would contradict the manifest.
            string detail = $"{role} {signerName} added their signature to baseline '{manifest.Name}'{progress} — "
                          + SigningTiers.Assurance(signature.Method, signature.Vetting)
                          + "; the seal is pending until the rest sign";
            m_audit.Append(repoRoot, signerName, "records.signature_added",
                baselineId, detail, manifest.GitCommit, manifest.ManifestSha256);
        }
        return manifest;
    }

    /// <summary>
    /// A first signature on a two-part seal may be taken back, until the second signature
    /// completes it — but only by the person who gave it (ADR-0043). The signature block is
    /// derived from the other part, so once it is complete neither part must ever move again.
    /// The act of withdrawing is itself an audit event.
    /// </summary>
    /// <param name="actor">The display name of the person withdrawing — used for the audit record.</param>
    /// <param name="actorKeyId">
    /// Their identity proof (ADR-0046) when the seal recorded one. It is compared with the
    /// first signer's key and name through the process rules' same-person check.
    /// </param>
    public BaselineManifest WithdrawBaselineSignature(string repoRoot, string baselineId, string actor, string? actorKeyId = null)
    {
        var manifest = LoadManifest(repoRoot, baselineId)
            ?? throw new InvalidOperationException($"Baseline '{baselineId}' not found.");

        if (!manifest.IsPendingSignatures)
            throw new InvalidOperationException("There is no pending seal to withdraw.");

        // The first signature.
        ApprovalRecord first = manifest.Approvals.OrderBy(a => a.SignedUtc).First();
        if (!ProcessRules.SamePerson(first.KeyId, first.Name, actorKeyId, actor))
            throw new InvalidOperationException($"Only the first signer ({first.Name}) can withdraw a pending seal.");

        // All approvals are dropped together, not just the first signer's, because the signatures
        // are derived from the same manifest hash and the seal must start over from nothing.
        var withdrawn = BaselineManifestBuilder.WithoutApprovals(manifest);
        WriteManifest(repoRoot, withdrawn);
        // The audit entry carries the pre-withdrawal manifest's commit and hash and its approval
        // count, so the log records what was given up rather than the empty result.
        m_audit.Append(repoRoot, actor, "records.signature_withdrawn", baselineId,
            $"{actor} withdrew the pending seal of baseline '{manifest.Name}' "
          + $"({manifest.Approvals.Count} signature(s) dropped); it must start over",
            manifest.GitCommit, manifest.ManifestSha256);
        return withdrawn;
    }

    /// <summary>
    /// A first signature that is never seconded must not stand for ever. Once a pending
    /// seal is older than the window the solution configures, the recording withdraws it
    /// and says so in the audit log — without which the first signature would sit looking
    /// like a sealed baseline until somebody noticed (ADR-0044). A solution that
    /// configures no window leaves the pending seal be.
    /// </summary>
    public bool ExpirePendingBaseline(string repoRoot, BaselineManifest manifest,
                                      int? timeoutHours, DateTimeOffset nowUtc)
    {
        // A null window means no timeout is configured and the pending seal is never expired here;
        // a manifest that is not pending is also left alone.
        if (timeoutHours is null || !manifest.IsPendingSignatures) return false;

        var first = manifest.Approvals.Min(a => a.SignedUtc);
        // Expiry is measured from the earliest signature. For example, a first signature at 09:00
        // with a 48-hour window expires at or after 09:00 two days later; at 08:59 it still
        // stands.
        if (nowUtc < first.AddHours(timeoutHours.Value)) return false;

        var withdrawn = BaselineManifestBuilder.WithoutApprovals(manifest);
        WriteManifest(repoRoot, withdrawn);
        // The system records the withdrawal under its own name, with no commit or hash, since no
        // person acted.
        m_audit.Append(repoRoot, "PelteRa", "records.signature_withdrawn", manifest.Id,
            $"The pending seal of baseline '{manifest.Name}' ({manifest.Approvals.Count} of " +
            $"{manifest.RequiredApprovals ?? 1} signatures) was not completed within {timeoutHours} " +
            "hours and starts over", null, null);
        return true;
    }

    /// <summary>
    /// Who worked on a baseline's members since the previous baseline of the same scope.
    /// The change-review seal (ADR-0044) records this, so that the professional who
    /// did the work is not the one who checks it.
    /// Each changed member's most recent lifecycle receipt is taken as their modification.
    /// </summary>
    /// <returns>
    /// Every contributor since the previous baseline of the same scope, and whether each of the
    /// changed member records was last modified by a known professional. When there is no
    /// previous baseline, every member counts as changed.
    ///
    /// ADR-0046: when one changed member file has no recorded modification — a
    /// migration placeholder, or a receipt that was lost — the set is partial, and a total taken
    /// from it would be drawn from what is known rather than from what exists. That is reported,
    /// not guessed away, so the two-professional rule can fail closed.
    /// </returns>
    public (IReadOnlyList<SignerIdentity> Contributors, bool Complete) ContributorsSincePrevious(
        string repoRoot, BaselineManifest manifest)
    {
        // The previous baseline is the newest earlier one of the same scope whose manifest still
        // loads; a listed manifest that has since vanished is skipped in favour of the next older
        // one. With none found, priorByPath stays null and every member counts as changed.
        var previous = ListBaselines(repoRoot)
            .Where(b => b.CreatedUtc < manifest.CreatedUtc && b.Scope == manifest.Scope && b.Id != manifest.Id)
            .OrderByDescending(b => b.CreatedUtc)
            .Select(b => LoadManifest(repoRoot, b.Id))
            .FirstOrDefault(m => m != null);

        // Paths and hashes are compared case-insensitively. ToDictionary throws if the previous
        // manifest lists two paths differing only in case.
        var priorByPath = previous?.Files.ToDictionary(f => f.Path, f => f.Sha256, StringComparer.OrdinalIgnoreCase);
        var lifecycle = new DocumentLifecycleService();
        var contributors = new List<SignerIdentity>();
        bool complete = true;
        foreach (var member in manifest.Files)
        {
            // Unchanged since the previous baseline, so nobody worked on it anew.
            if (priorByPath != null && priorByPath.TryGetValue(member.Path, out var prior)
                && string.Equals(prior, member.Sha256, StringComparison.OrdinalIgnoreCase))
                continue;

            var record = lifecycle.Load(repoRoot, member.Path);
            var receipt = record?.Receipt;
            // The receipt counts only when the lifecycle record's last known hash matches this
            // member's sealed hash; a receipt for an older or newer version of the file would name
            // someone who did not produce the sealed content, so the member is treated as
            // unaccounted for instead.
            if (receipt != null && string.Equals(record!.LastKnownHash, member.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // Contributors are de-duplicated through the same-person check, so one
                // professional with several receipts across members is counted once.
                if (!contributors.Any(c => ProcessRules.SamePerson(c.KeyId, c.DisplayName, receipt.KeyId, receipt.Actor)))
                    contributors.Add(new SignerIdentity(receipt.Actor, receipt.Actor, receipt.KeyId));
            }
            else
            {
                // One unaccounted member makes the whole answer partial, even when other members
                // do have receipts, so callers can refuse rather than trust a list drawn only from
                // what is known.
                complete = false;
            }
        }
        return (contributors, complete);
    }

    /// <summary>
    /// The professional who changed a baseline's members since the previous baseline of the same
    /// scope — when it is exactly one, and when WE KNOW THAT IS THE WHOLE PICTURE.
    ///
    /// Who authors a revised version of the change-review record (ADR-0044): the
    /// professional who did the work is not the one who checks it, whether or not either
    /// of them lets the recording name them.
    ///
    /// It is NOT who signs the baseline itself. That is the change-control board's part of
    /// the seal (ADR-0042) — how many signatures, and whose — and naming the worker as an
    /// approver would be SeparationDutyGuard's own objection, reversed.
    ///
    /// ADR-0046: this used to read the ABSENCE of a recorded modification as "no
    /// contributors" — an empty list — and the guard took that for completeness and could pass a
    /// one-professional baseline. A partial answer is now no answer at all: a value the guard cannot
    /// tell from "known to be zero" must not be producible.
    /// </summary>
    /// <returns><see langword="null"/> unless there is exactly one contributor.</returns>
    public SignerIdentity? SoleContributor(string repoRoot, BaselineManifest manifest)
    {
        var (contributors, complete) = ContributorsSincePrevious(repoRoot, manifest);
        // An incomplete set returns null even when it holds exactly one name, because a single
        // known contributor beside an unknown one may hide a second professional.
        return complete && contributors.Count == 1 ? contributors[0] : null;
    }

    /// <summary>Lists baselines created so far, newest first.</summary>
    public IReadOnlyList<BaselineRecord> ListBaselines(string repoRoot)
    {
        string dir = BaselinesDir(repoRoot);
        if (!Directory.Exists(dir)) return Array.Empty<BaselineRecord>();
        // Files that do not parse are skipped rather than failing the listing.
        return Directory.EnumerateFiles(dir, "*.json")
            .Select(p => BaselineManifestBuilder.FromJson(File.ReadAllText(p)))
            .Where(m => m is not null)
            .Select(m => new BaselineRecord(m!.Id, m.Name, m.Scope, m.CreatedUtc, m.Author, m.IsSigned, m.Approvals.Count, m.ManifestSha256, m.RequiredApprovals))
            .OrderByDescending(b => b.CreatedUtc)
            .ToList();
    }

    /// <summary>Loads a baseline manifest by id, or null when it does not exist.</summary>
    public BaselineManifest? LoadManifest(string repoRoot, string baselineId)
    {
        string path = ManifestPath(repoRoot, baselineId);
        return File.Exists(path) ? BaselineManifestBuilder.FromJson(File.ReadAllText(path)) : null;
    }

    /// <summary>Re-hashes the members of a baseline and reports any drift.</summary>
    public IntegrityReport VerifyBaseline(string repoRoot, string baselineId)
    {
        var manifest = LoadManifest(repoRoot, baselineId)
            ?? throw new InvalidOperationException($"Baseline '{baselineId}' not found.");
        return IntegrityVerifier.Verify(manifest, rel => ReadAllBytes(repoRoot, rel), m_signing, m_audit.Load(repoRoot));
    }

    // ----- helpers -----------------------------------------------------------

    private static void WriteManifest(string repoRoot, BaselineManifest manifest)
    {
        string dir = BaselinesDir(repoRoot);
        Directory.CreateDirectory(dir);
        // Writing replaces the whole manifest file; signing and withdrawal rely on this to swap in
        // the updated manifest under the same id.
        File.WriteAllText(ManifestPath(repoRoot, manifest.Id), BaselineManifestBuilder.ToJson(manifest));
    }

    private static byte[]? ReadAllBytes(string repoRoot, string rel)
    {
        // Stored paths use forward slashes; they are converted back to the local separator before
        // reading.
        string path = Path.Combine(repoRoot, rel.Replace('/', Path.DirectorySeparatorChar));
        return File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    private string? TryHeadSha(string repoRoot)
    {
        // Any failure reading history, such as a folder that is not a repository, yields no commit
        // and does not block baseline creation.
        try { return m_history.GetHistory(repoRoot, maxCount: 1).FirstOrDefault()?.Sha; }
        catch { return null; }
    }
}
