using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PelteRa.Assessment.Core.Versioning;

namespace PelteRa.Services.Governance;

/// <summary>Per-project gateway for a governed document's lifecycle sidecar: sending for review, approving (single or
/// multi-signer), withdrawing, expiring and reopening, and noticing changes made outside PelteRa.</summary>
public sealed class DocumentLifecycleService
{
    public const string ACTION_SENT_FOR_REVIEW = "document.sent_for_review";
    public const string ACTION_APPROVED = "document.approved";
    public const string ACTION_SIGNATURE_ADDED = "records.signature_added";
    public const string ACTION_SIGNATURE_WITHDRAWN = "records.signature_withdrawn";
    public const string ACTION_REOPENED = "document.reopened";
    public const string ACTION_APPROVAL_INVALIDATED = "document.approval_invalidated";
    public const string ACTION_REVIEW_INVALIDATED = "document.review_invalidated";
    public const string ACTION_UNATTRIBUTED_CHANGE = "integrity.unattributed_change";
    public const string ACTION_DOCUMENT_RELOCATED = "integrity.document_relocated";
    public const string ACTION_DOCUMENT_MISSING = "integrity.document_missing";

    private readonly ISigningService m_signing;
    private readonly ISigningService m_receiptSigning;
    private readonly ProjectAuditService m_audit;

    public DocumentLifecycleService(
        ISigningService? signing = null,
        ProjectAuditService? audit = null,
        ISigningService? receiptSigning = null)
    {
        m_signing = signing ?? new ClaimedSigningService();
        m_audit = audit ?? new ProjectAuditService();
        // With no separate receipt signer, save receipts are signed by the same service that signs
        // approvals.
        m_receiptSigning = receiptSigning ?? m_signing;
    }

    /// <summary>
    /// Builds the same key as SidecarPath but always with forward slashes and relative to the repo
    /// root, so it matches the form Git uses regardless of the host separator.
    /// </summary>
    public static string SidecarGitPath(string projectRelativePath) =>
        ".peltera/documents/" + projectRelativePath.Replace('\\', '/').TrimStart('/') + ".json";

    /// <summary>The disk path of a document's <c>.peltera/documents/</c> sidecar; resolves only inside that folder.</summary>
    public static string SidecarPath(string repoRoot, string projectRelativePath)
    {
        var documents = DocumentsDir(repoRoot);
        var relative = projectRelativePath.Replace('\\', '/').TrimStart('/');
        // The ".json" suffix is appended to the whole relative path, so "reports/a.docx" maps to
        // "documents/reports/a.docx.json" and the original extension stays part of the key.
        var full = Path.GetFullPath(Path.Combine(documents, relative.Replace('/', Path.DirectorySeparatorChar) + ".json"));
        // The trailing separator in the prefix keeps a sibling folder such as "documents-old" from
        // passing the check; ".." segments are already collapsed by GetFullPath, so a path that
        // climbs out of the folder fails here.
        if (!full.StartsWith(Path.GetFullPath(documents) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException($"'{projectRelativePath}' does not resolve inside the documents folder.", nameof(projectRelativePath));
        return full;
    }

    /// <summary>The SHA-256 of the document's on-disk bytes — the signed identity — or <c>null</c> when it can't be read.</summary>
    public static string? TryComputeContentHash(string documentFullPath)
    {
        try { return File.Exists(documentFullPath) ? FileHash.Sha256(File.ReadAllBytes(documentFullPath)) : null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>The stored lifecycle record, or <c>null</c> when the document has never been saved through PelteRa.</summary>
    public DocumentLifecycleRecord? Load(string repoRoot, string projectRelativePath)
    {
        try
        {
            var path = SidecarPath(repoRoot, projectRelativePath);
            return File.Exists(path) ? DocumentLifecycle.FromJson(File.ReadAllText(path)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Whether every approving signature still verifies against its signer's public key. A document with
    /// no record counts as verified.</summary>
    public bool VerifyApprovals(string repoRoot, string projectRelativePath)
    {
        var record = Load(repoRoot, projectRelativePath);
        return record is null || DocumentLifecycle.VerifyApprovals(record, m_signing);
    }

    /// <summary>The effective lifecycle for the document as it stands on disk right now. Recomputes the content hash
    /// and, when the bytes changed but this process can't attribute the change, records that as an audit event and
    /// backs the document to draft — PelteRa never silently discards a change or a signature.</summary>
    public EffectiveLifecycle Resolve(string repoRoot, string projectRelativePath, string documentFullPath, string? actor)
    {
        var stored = Load(repoRoot, projectRelativePath);
        var currentHash = TryComputeContentHash(documentFullPath);
        if (currentHash is null)
            // Unreadable right now (locked, mid-move) — report the last known state rather than guess.
            return stored is not null ? DocumentLifecycle.Resolve(stored, stored.ContentSha256) : DocumentLifecycle.Resolve(null, string.Empty);

        var effective = DocumentLifecycle.Resolve(stored, currentHash);
        var record = stored;
        // The invalidation is written before the loose-edit check below, so that check sees the
        // invalidated record rather than the stale stored one.
        if (effective.ContentChanged && stored is not null)
            record = RecordInvalidation(repoRoot, stored, effective, currentHash, actor);

        // A "loose edit": the current content isn't what PelteRa last recorded it as (e.g. a direct file edit in
        // Word) and nobody attributed it — surface it once, then fold the new content into the record.
        if (record is not null && record.LastKnownHash is not null
            && record.UnattributedChangeUtc is null
            && !string.Equals(currentHash, record.LastKnownHash, StringComparison.OrdinalIgnoreCase))
        {
            var now = DateTimeOffset.UtcNow;
            Write(repoRoot, record with { LastKnownHash = currentHash, LastKnownUtc = now, UnattributedChangeUtc = now });
            // The message uses the previous LastKnownUtc from the record read before the write
            // above, so it shows when the content was last known good, not the detection time.
            m_audit.Append(repoRoot, actor, ACTION_UNATTRIBUTED_CHANGE, record.Path,
                $"'{DisplayName(record.Path)}' changed outside PelteRa since it was last saved here" +
                (record.LastKnownUtc is { } known ? $" ({known.ToUniversalTime():yyyy-MM-dd HH:mm} UTC)" : string.Empty) +
                "; the change is attributed to nobody", documentId: null, fileHash: currentHash);
        }
        return effective;
    }

    /// <summary>Record a save made through PelteRa: stamp the new content hash and time, keep or set the document id,
    /// clear any unattributed-change note, and attach a save receipt signed by the receipt signer.</summary>
    public void RecordSave(string repoRoot, string projectRelativePath, string documentFullPath, string? actor, Guid? documentId)
    {
        var hash = TryComputeContentHash(documentFullPath);
        if (hash is null)
            return;
        var now = DateTimeOffset.UtcNow;
        var existing = Load(repoRoot, projectRelativePath);
        // The receipt is signed before the record is built, so a signing failure leaves the
        // sidecar untouched.
        var receipt = m_receiptSigning.Sign(hash, actor, "save", now);
        var updated = (existing ?? DocumentLifecycle.Initial(projectRelativePath, hash, actor, now)) with
        {
            LastKnownHash = hash,
            LastKnownUtc = now,
            DocumentId = documentId ?? existing?.DocumentId,
            UnattributedChangeUtc = null, // the next save is attributed again
            Receipt = new SaveReceipt(receipt.SignerName, receipt.SignedUtc, receipt.Method, receipt.KeyId, receipt.Vetting, receipt.Value)
        };
        Write(repoRoot, updated);
    }

    /// <summary>Acknowledge changes that PelteRa did not make but which the user has now confirmed. Walks every sidecar
    /// in the project: where the file on disk no longer matches the recorded hash, or an unattributed-change note is set,
    /// the recorded hash and time are set to the current bytes and the note and save receipt are cleared. The lifecycle
    /// state is untouched; unreadable documents are skipped. Returns how many documents were acknowledged.</summary>
    public int AcknowledgeAll(string repoRoot, Func<string, string?> fullPathOf)
    {
        var count = 0;
        var now = DateTimeOffset.UtcNow;
        foreach (var record in ListRecords(repoRoot))
        {
            var full = fullPathOf(record.Path);
            var current = full is null ? null : TryComputeContentHash(full);
            if (current is null)
                continue;
            // A document is skipped only when its bytes still match and no note is set; either a
            // mismatch or a leftover note is enough to rewrite it.
            if (string.Equals(current, record.LastKnownHash, StringComparison.OrdinalIgnoreCase) && record.UnattributedChangeUtc is null)
                continue;
            // The receipt is cleared because it was signed over the old hash and no longer
            // describes these bytes.
            Write(repoRoot, record with { LastKnownHash = current, LastKnownUtc = now, UnattributedChangeUtc = null, Receipt = null });
            ++count;
        }
        return count;
    }

    /// <summary>Move a document's lifecycle to a new project-relative path, leaving no orphaned sidecar. Called when
    /// PelteRa renames or moves a document; if the old sidecar is missing this is a no-op.</summary>
    public bool Relocate(string repoRoot, string oldProjectRelativePath, string newProjectRelativePath)
    {
        var record = Load(repoRoot, oldProjectRelativePath);
        if (record is null)
            return false;
        var newRelative = newProjectRelativePath.Replace('\\', '/').TrimStart('/');
        var oldSidecar = SidecarPath(repoRoot, oldProjectRelativePath);
        var newSidecar = SidecarPath(repoRoot, newRelative);
        // Sidecar paths differing only in case may be the same file, so the old one is removed
        // before writing rather than after; a path that maps to itself is simply rewritten.
        var sameIgnoringCase = string.Equals(oldSidecar, newSidecar, StringComparison.OrdinalIgnoreCase);
        if (sameIgnoringCase && !string.Equals(oldSidecar, newSidecar, StringComparison.Ordinal))
            try { File.Delete(oldSidecar); } catch (IOException) { }
        // Otherwise the new sidecar is written before the old one is deleted, so a failure in
        // between leaves a duplicate rather than losing the record.
        Write(repoRoot, record with { Path = newRelative });
        if (sameIgnoringCase)
            return true;
        // Only IOException is swallowed; the record has already moved, so a leftover old sidecar
        // is tolerated rather than undoing the move.
        try { File.Delete(SidecarPath(repoRoot, oldProjectRelativePath)); } catch (IOException) { }
        return true;
    }

    /// <summary>Move every document lifecycle sidecar under <paramref name="oldFolderProjectRelativePath"/> to the new
    /// folder path. Returns how many records were relocated.</summary>
    public int RelocateFolder(string repoRoot, string oldFolderProjectRelativePath, string newFolderProjectRelativePath)
    {
        // Trimming both ends and appending one "/" makes "a", "/a/" and "a\" the same prefix, and
        // stops "ab/x" matching a move of "a".
        var oldPrefix = oldFolderProjectRelativePath.Replace('\\', '/').Trim('/') + "/";
        var newPrefix = newFolderProjectRelativePath.Replace('\\', '/').Trim('/') + "/";
        var moved = 0;
        // ListRecords returns a materialised list, so writing and deleting sidecars inside this
        // loop does not disturb the enumeration.
        foreach (var record in ListRecords(repoRoot))
        {
            if (!record.Path.StartsWith(oldPrefix, StringComparison.OrdinalIgnoreCase))
                continue;
            if (Relocate(repoRoot, record.Path, newPrefix + record.Path[oldPrefix.Length..]))
                ++moved;
        }
        return moved;
    }

    /// <summary>Every lifecycle record in the project, path-keyed. Unreadable sidecars are skipped, never fatal.</summary>
    public IReadOnlyList<DocumentLifecycleRecord> ListRecords(string repoRoot)
    {
        var documents = DocumentsDir(repoRoot);
        if (!Directory.Exists(documents))
            return Array.Empty<DocumentLifecycleRecord>();
        var records = new List<DocumentLifecycleRecord>();
        foreach (var file in Directory.EnumerateFiles(documents, "*.json", SearchOption.AllDirectories))
        {
            try
            {
                // A file whose JSON parses to null is skipped the same way as an unreadable one.
                if (DocumentLifecycle.FromJson(File.ReadAllText(file)) is { } record)
                    records.Add(record);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* skip unreadable */ }
        }
        // Sorting case-insensitively gives a stable order across file systems whose enumeration
        // order differs.
        return records.OrderBy(r => r.Path, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Send a document for review (non-enforcing mode): NotStarted/Draft(mid-cycle) → InReview. If the bytes
    /// changed since it was last saved, the stored approval/review is discarded first (recorded as an event) so the
    /// outgoing review covers what's actually on disk.</summary>
    public EffectiveLifecycle SendForReview(string repoRoot, string projectRelativePath, string documentFullPath, string? actor)
    {
        var (record, hash) = Reconcile(repoRoot, projectRelativePath, documentFullPath, actor);
        var next = DocumentLifecycle.SendForReview(record, hash, actor, DateTimeOffset.UtcNow);
        Write(repoRoot, next);
        m_audit.Append(repoRoot, actor, ACTION_SENT_FOR_REVIEW, next.Path, $"{actor} sent '{DisplayName(next.Path)}' for review", documentId: null, fileHash: hash);
        return DocumentLifecycle.Resolve(next, hash);
    }

    /// <summary>Sign the document with a role (non-enforcing mode). When the signature completes the approval the event is
    /// logged as an approval; otherwise it is logged as an added signature with the approval still pending.
    /// <paramref name="waiverId"/> names a waiver the operation was allowed under and <paramref name="delegationId"/> the
    /// delegation the signer acted under; both are noted in the audit event.</summary>
    public EffectiveLifecycle Approve(
        string repoRoot,
        string projectRelativePath,
        string documentFullPath,
        string? actor,
        string role,
        string intent,
        string? waiverId = null,
        int requiredSigners = 1,
        string? delegationId = null)
    {
        var (record, hash) = Reconcile(repoRoot, projectRelativePath, documentFullPath, actor);
        var next = DocumentLifecycle.Approve(record, hash, role, actor, intent, m_signing, DateTimeOffset.UtcNow, waiverId, requiredSigners, delegationId);
        // Approvals[^1] is taken as the signature just added, so this relies on
        // DocumentLifecycle.Approve appending to the end.
        var signature = next.Approvals[^1];
        Write(repoRoot, next);
        var expected = next.RequiredApprovals ?? 1;
        // Progress text appears only for multi-signer approvals, for example " (2 of 3
        // signatures)"; a single-signer approval logs none.
        var progress = next.RequiredApprovals is > 1 ? $" ({next.Approvals.Count} of {expected} signatures)" : string.Empty;
        if (next.State == EDocumentState.Approved)
            m_audit.Append(repoRoot, actor, ACTION_APPROVED, next.Path,
                $"{role} {actor} approved '{DisplayName(next.Path)}' — {SigningTiers.Assurance(signature.Method, signature.Vetting)}" +
                (waiverId is null ? string.Empty : $", under waiver {waiverId}") +
                (delegationId is null ? string.Empty : $", acting under {delegationId}") + progress,
                documentId: null, fileHash: hash);
        else
            m_audit.Append(repoRoot, actor, ACTION_SIGNATURE_ADDED, next.Path,
                $"{role} {actor} added their signature to '{DisplayName(next.Path)}'{progress} — {SigningTiers.Assurance(signature.Method, signature.Vetting)}; " +
                "the approval is pending until the rest sign",
                documentId: null, fileHash: hash);
        return DocumentLifecycle.Resolve(next, hash);
    }

    /// <summary>Withdraw the document's pending approval — only the first signer can, before the final signature;
    /// the record then starts over with no approvals.</summary>
    public EffectiveLifecycle Withdraw(
        string repoRoot,
        string projectRelativePath,
        string documentFullPath,
        string? actor,
        string? actorKeyId = null)
    {
        var (record, hash) = Reconcile(repoRoot, projectRelativePath, documentFullPath, actor);
        // Reconcile runs first, so a document edited since signing has already been invalidated
        // back to draft and fails this check.
        if (record.State != EDocumentState.InReview || record.Approvals.Count == 0)
            throw new InvalidOperationException("There is no pending approval to withdraw.");
        var first = record.Approvals[0];
        // Only the first signature decides who may withdraw; later signers are refused even though
        // their signatures are dropped too.
        if (!Assessment.Core.Governance.ProcessRules.SamePerson(first.KeyId, first.Name, actorKeyId, actor))
            throw new InvalidOperationException($"Only the first signer ({first.Name}) can withdraw a pending approval.");
        // RequiredApprovals is reset with the approvals, so the next signing can set a different
        // signer count.
        var next = record with { Approvals = Array.Empty<ApprovalRecord>(), RequiredApprovals = null, Actor = actor, ChangedUtc = DateTimeOffset.UtcNow };
        Write(repoRoot, next);
        m_audit.Append(repoRoot, actor, ACTION_SIGNATURE_WITHDRAWN, next.Path,
            $"{actor} withdrew the pending approval of '{DisplayName(next.Path)}' ({record.Approvals.Count} signature(s) dropped); it must start over",
            documentId: null, fileHash: hash);
        return DocumentLifecycle.Resolve(next, hash);
    }

    /// <summary>Reset a signing that has sat incomplete past <paramref name="timeoutHours"/> — its signatures are
    /// dropped so the record starts over, with an audit event. Returns whether it expired; a no-op when there's nothing
    /// pending or no timeout is set.</summary>
    public bool ExpirePending(string repoRoot, DocumentLifecycleRecord record, int? timeoutHours, DateTimeOffset nowUtc)
    {
        if (timeoutHours is not { } hours || record.State != EDocumentState.InReview || record.Approvals.Count == 0)
            return false;
        // The timeout runs from the earliest signature, so later signatures do not extend it; with
        // 24 hours and a first signature at 09:00, it expires at 09:00 the next day even if
        // another signed at 20:00.
        var since = record.Approvals.Min(a => a.SignedUtc);
        // At exactly the deadline the comparison is false, so the signing expires.
        if (nowUtc < since.AddHours(hours))
            return false;
        // Actor is left unchanged here, unlike Withdraw, because no person made this change; the
        // audit event names "PelteRa" instead.
        var next = record with { Approvals = Array.Empty<ApprovalRecord>(), RequiredApprovals = null, ChangedUtc = nowUtc };
        Write(repoRoot, next);
        m_audit.Append(repoRoot, "PelteRa", ACTION_SIGNATURE_WITHDRAWN, next.Path,
            $"The pending approval of '{DisplayName(next.Path)}' ({record.Approvals.Count} of {record.RequiredApprovals ?? 1} signatures) was not completed within " +
            $"{hours} hours and starts over", documentId: null, fileHash: null);
        return true;
    }

    /// <summary>Reopen a document (non-enforcing mode): Approved/InReview → Draft. Approved → Draft logs a
    /// caution-worthy reopen noting the approval no longer covers the (possibly edited) bytes.</summary>
    public EffectiveLifecycle Reopen(string repoRoot, string projectRelativePath, string documentFullPath, string? actor)
    {
        var (record, hash) = Reconcile(repoRoot, projectRelativePath, documentFullPath, actor);
        // The state is read after Reconcile, so an approval already invalidated by an edit counts
        // as draft and gets the milder message.
        var wasApproved = record.State == EDocumentState.Approved;
        var next = DocumentLifecycle.Reopen(record, hash, actor, DateTimeOffset.UtcNow);
        Write(repoRoot, next);
        m_audit.Append(repoRoot, actor, ACTION_REOPENED, next.Path,
            wasApproved ? $"{actor} reopened approved document '{DisplayName(next.Path)}' for editing; its signatures no longer apply"
                        : $"{actor} returned '{DisplayName(next.Path)}' to draft",
            documentId: null, fileHash: hash);
        return DocumentLifecycle.Resolve(next, hash);
    }

    /// <summary>The current hash plus the stored record, advancing the record first (with an invalidation event) when
    /// the bytes changed, so a state transition always starts from content the approval/review actually covers. A
    /// document with no record yet starts from its initial record.</summary>
    private (DocumentLifecycleRecord record, string hash) Reconcile(string repoRoot, string projectRelativePath, string documentFullPath, string? actor)
    {
        // Every transition needs a hash to sign or review against, so an unreadable file throws
        // here instead of falling back to the stored hash as Resolve does.
        var hash = TryComputeContentHash(documentFullPath)
            ?? throw new InvalidOperationException("The document could not be read from disk, so its content cannot be signed for or reviewed. Save it and try again.");
        var stored = Load(repoRoot, projectRelativePath);
        if (stored is null)
            return (DocumentLifecycle.Initial(projectRelativePath, hash, actor, DateTimeOffset.UtcNow), hash);
        var effective = DocumentLifecycle.Resolve(stored, hash);
        return effective.ContentChanged ? (RecordInvalidation(repoRoot, stored, effective, hash, actor), hash) : (stored, hash);
    }

    private DocumentLifecycleRecord RecordInvalidation(string repoRoot, DocumentLifecycleRecord stored, EffectiveLifecycle effective, string currentHash, string? actor)
    {
        var invalidated = DocumentLifecycle.Invalidate(stored, currentHash, actor, DateTimeOffset.UtcNow);
        Write(repoRoot, invalidated);
        // Anything not flagged as an invalidated approval is logged as an invalidated review,
        // including a draft whose bytes changed.
        if (effective.ApprovalInvalidated)
        {
            // An approval with no signers listed still logs, just without the "by" clause.
            var signers = string.Join(", ", effective.Approvals.Select(a => a.Name));
            m_audit.Append(repoRoot, actor, ACTION_APPROVAL_INVALIDATED, invalidated.Path,
                $"'{DisplayName(invalidated.Path)}' was edited after approval; the approval" + (signers.Length > 0 ? $" by {signers}" : string.Empty) +
                " no longer applies and the document is back to draft", documentId: null, fileHash: currentHash);
        }
        else
        {
            m_audit.Append(repoRoot, actor, ACTION_REVIEW_INVALIDATED, invalidated.Path,
                $"'{DisplayName(invalidated.Path)}' was edited while in review; the review no longer covers it and the document is back to draft",
                documentId: null, fileHash: currentHash);
        }
        return invalidated;
    }

    private static void Write(string repoRoot, DocumentLifecycleRecord record)
    {
        var path = SidecarPath(repoRoot, record.Path);
        // Nested project paths need their subfolders created under the documents folder before the
        // first write.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, DocumentLifecycle.ToJson(record));
    }

    private static string DocumentsDir(string repoRoot) => Path.Combine(repoRoot, ".peltera", "documents");
    private static string DisplayName(string projectRelativePath) => Path.GetFileName(projectRelativePath);
}
