using System.Security.Cryptography;
using System.Text.Json;

namespace PelteRa.Assessment.Core.Versioning;

public static class DocumentLifecycle
{
    /// <summary>
    /// Allowed moves only. Approved can only fall back to Draft, and InReview can also return to
    /// Draft. Every other pair, including a state to itself, is refused.
    /// </summary>
    public static bool IsLegalTransition(EDocumentState from, EDocumentState to) => (from, to) switch
    {
        (EDocumentState.Draft, EDocumentState.InReview) => true,
        (EDocumentState.InReview, EDocumentState.Approved) => true,
        (EDocumentState.InReview, EDocumentState.Draft) => true,
        (EDocumentState.Approved, EDocumentState.Draft) => true,   // reopen a locked document
        _ => false,
    };

    public static DocumentLifecycleRecord Initial(string projectRelativePath, string contentSha256, string actor, DateTimeOffset whenUtc) =>
        new(Normalize(projectRelativePath), EDocumentState.Draft, contentSha256, actor, whenUtc.ToUniversalTime(), Array.Empty<ApprovalRecord>());

    public static DocumentLifecycleRecord SendForReview(DocumentLifecycleRecord current, string contentSha256, string actor, DateTimeOffset whenUtc)
    {
        // Guarding on InReview means only a Draft record can be sent for review.
        Guard(current.State, EDocumentState.InReview);
        // Entering review clears any earlier approvals, so each signature counts only for this
        // round's content hash.
        return current with { State = EDocumentState.InReview, ContentSha256 = contentSha256, Actor = actor,
            ChangedUtc = whenUtc.ToUniversalTime(), Approvals = Array.Empty<ApprovalRecord>() };
    }

    /// <summary>
    /// Records one role's signed approval. The document becomes Approved only once the
    /// required number of signers (threshold E-signature) is reached; until then
    /// it stays InReview.
    /// </summary>
    public static DocumentLifecycleRecord Approve(
        DocumentLifecycleRecord current, string contentSha256, string role,
        string signerName, string intent, ISigningService signing, DateTimeOffset whenUtc,
        string? waiverId = null, int requiredSigners = 1, string? delegationId = null)
    {
        // Each call appends one signature to the InReview record. Once the record reaches
        // Approved, calling again throws, because Approved to Approved is not a legal transition.
        Guard(current.State, EDocumentState.Approved);
        var signature = signing.Sign(contentSha256, signerName, intent, whenUtc.ToUniversalTime());
        var approvals = current.Approvals.Append(ToApproval(role, signature) with
        {
            WaiverId = waiverId,
            DelegationId = delegationId,
        }).ToList();
        // A requiredSigners of zero or less counts as one. For example, with 3 required, the first
        // two calls leave the record InReview and the third makes it Approved.
        var needed = Math.Max(1, requiredSigners);
        var approved = approvals.Select(a => a.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() >= needed;
        return current with
        {
            State = approved ? EDocumentState.Approved : EDocumentState.InReview,
            ContentSha256 = contentSha256,
            Actor = signature.SignerName,
            ChangedUtc = signature.SignedUtc,
            Approvals = approvals,
        } with { RequiredApprovals = needed > 1 ? needed : null };
    }

    public static DocumentLifecycleRecord Reopen(DocumentLifecycleRecord current, string contentSha256, string actor, DateTimeOffset whenUtc)
    {
        // Only InReview or Approved records can be reopened; reopening clears all approvals.
        Guard(current.State, EDocumentState.Draft);
        return current with { State = EDocumentState.Draft, ContentSha256 = contentSha256, Actor = actor,
            ChangedUtc = whenUtc.ToUniversalTime(), Approvals = Array.Empty<ApprovalRecord>() };
    }

    /// <summary>
    /// This skips the transition guard, so any state, Draft included, is forced back to Draft with
    /// its approvals cleared.
    /// </summary>
    public static DocumentLifecycleRecord Invalidate(DocumentLifecycleRecord current, string contentSha256, string actor, DateTimeOffset whenUtc)
    {
        return current with { State = EDocumentState.Draft, ContentSha256 = contentSha256, Actor = actor,
            ChangedUtc = whenUtc.ToUniversalTime(), Approvals = Array.Empty<ApprovalRecord>() };
    }

    /// <summary>
    /// DERIVED staleness. The document that is actually open is authoritative: if its
    /// current content differs from the content the stored lifecycle record was written
    /// for, the record is stale — treated as Draft (editable) but flagged. The record is
    /// never silently trusted over the live document, and never silently destroyed.
    /// </summary>
    public static EffectiveLifecycle Resolve(DocumentLifecycleRecord? stored, string currentContentSha256)
    {
        if (stored is null)
        {
            return new EffectiveLifecycle(EDocumentState.Draft, EDocumentState.Draft, false, false, Array.Empty<ApprovalRecord>(), 1);
        }
        // A Draft record is never marked stale, whatever its stored hash is.
        if (stored.State == EDocumentState.Draft)
        {
            return new EffectiveLifecycle(EDocumentState.Draft, EDocumentState.Draft, false, false, stored.Approvals, 1);
        }
        // The hex hashes are compared case-insensitively, so an upper-case digest still matches.
        if (string.Equals(stored.ContentSha256, currentContentSha256, StringComparison.OrdinalIgnoreCase))
        {
            return new EffectiveLifecycle(stored.State, stored.State, false, false, stored.Approvals, stored.RequiredApprovals ?? 1);
        }
        // When the content differs, the effective state is Draft, but the stored state and
        // approvals are kept. The last flag is set only when an Approved record went stale.
        return new EffectiveLifecycle(EDocumentState.Draft, stored.State, true, stored.State == EDocumentState.Approved, stored.Approvals, stored.RequiredApprovals ?? 1);
    }

    /// <summary>
    /// Re-verifies that every stored approval is still a valid signature over the
    /// record's own content hash.
    /// </summary>
    public static bool VerifyApprovals(DocumentLifecycleRecord record, ISigningService signing) =>
        record.Approvals.All(a => signing.Verify(record.ContentSha256, ToSignature(a)));

    public static SignatureRecord ToSignature(ApprovalRecord approval) =>
        new(approval.Name, approval.Intent, approval.SignedUtc, approval.Method, approval.Signature, approval.KeyId, approval.Vetting);

    /// <summary>
    /// The intent recorded on the signature of a draft save receipt.
    /// </summary>
    public const string SAVE_INTENT = "save";

    /// <summary>
    /// A save receipt is checked like an approval, using the fixed save intent in place of a role's
    /// intent.
    /// </summary>
    public static SignatureRecord ToSignature(SaveReceipt receipt) =>
        new(receipt.Actor, SAVE_INTENT, receipt.SavedUtc, receipt.Method, receipt.Signature, receipt.KeyId, receipt.Vetting);

    public static ApprovalRecord ToApproval(string role, SignatureRecord signature) =>
        new(role, signature.SignerName, signature.Intent, signature.SignedUtc, signature.Method, signature.Value,
            signature.KeyId, signature.Vetting);

    public static string ToJson(DocumentLifecycleRecord record)
    {
        return JsonSerializer.Serialize(record, Json);
    }

    /// <summary>
    /// Null for a corrupt or unreadable record. Callers treat that as "no lifecycle
    /// record" — the document reads as Draft and remains editable, which is the
    /// conservative outcome, instead of the whole document failing to open.
    /// </summary>
    public static DocumentLifecycleRecord? FromJson(string? json)
    {
        if (json is null)
        {
            return null;
        }
        try
        {
            var record = JsonSerializer.Deserialize<DocumentLifecycleRecord>(json, Json);
            // A record without a content hash cannot be matched against live content, so it is
            // treated as no record.
            if (record is null || string.IsNullOrWhiteSpace(record.ContentSha256))
            {
                return null;
            }
            // If approvals is missing or null in the JSON, it becomes an empty list, so later code
            // can enumerate it without a null check.
            return record with { Approvals = record.Approvals ?? [] };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Enums are written as names, so a stored state stays readable even if the enum values are
    /// renumbered.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    private static void Guard(EDocumentState from, EDocumentState to)
    {
        if (!IsLegalTransition(from, to))
        {
            throw new InvalidOperationException($"'{from}' → '{to}' is not a legal document lifecycle transition.");
        }
    }

    /// <summary>
    /// Backslashes become forward slashes and leading slashes are removed. For example, "\a\b.md"
    /// becomes "a/b.md".
    /// </summary>
    private static string Normalize(string path) => path.Replace('\\', '/').TrimStart('/');
}
