using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PelteRa.Assessment.Core.Versioning;

namespace PelteRa.ViewModels.Components.StructuredDocuments;

/// <summary>
/// One row of the signature page: for a single approval, the role, the
/// approver's name, the date and time signed, the intent, the method of
/// signature and the assurance statement.
/// </summary>
public sealed class SignatureRowVM
{
    private const string DASH = "—";

    public SignatureRowVM(ApprovalRecord approval)
    {
        Role = OrDash(approval.Role);
        Name = OrDash(approval.Name);
        Intent = OrDash(approval.Intent);
        SignedOn = FormatSignedOn(approval.SignedUtc);
        Method = DescribeMethod(approval.Method);
        // The waiver and the delegation are appended to the assurance text in that order, each
        // only when present. For example: "<assurance>, under waiver W1, acting under D2".
        Assurance = SigningTiers.Assurance(approval.Method, approval.Vetting)
            + (string.IsNullOrEmpty(approval.WaiverId) ? string.Empty : ", under waiver " + approval.WaiverId)
            + (string.IsNullOrEmpty(approval.DelegationId) ? string.Empty : ", acting under " + approval.DelegationId);
        WaiverId = approval.WaiverId ?? string.Empty;
        DelegationId = approval.DelegationId ?? string.Empty;
    }

    /// <summary>The delegation the approver acted under, empty when none applied.</summary>
    public string DelegationId { get; }

    /// <summary>The recorded role.</summary>
    public string Role { get; }

    /// <summary>The approver's recorded name.</summary>
    public string Name { get; }

    /// <summary>The moment the approval was recorded.</summary>
    public string SignedOn { get; }

    /// <summary>The statement the approver attached, or a dash when none was given.</summary>
    public string Intent { get; }

    /// <summary>The method of signature, in plain language.</summary>
    public string Method { get; }

    /// <summary>The record's assurance statement, including any waiver or delegation it was recorded under.</summary>
    public string Assurance { get; }

    /// <summary>The waiver the approval was recorded under, empty when there was none.</summary>
    public string WaiverId { get; }

    /// <summary>
    /// Describes a recorded method of signature in plain language, or a dash
    /// when no method was recorded.
    /// </summary>
    public static string DescribeMethod(string? method)
    {
        if (string.IsNullOrWhiteSpace(method))
        {
            return DASH;
        }
        return SigningTiers.Describe(method);
    }

    /// <summary>
    /// Formats a recorded moment as the page shows it: the UTC date and time,
    /// unambiguous wherever the page is read.
    /// </summary>
    public static string FormatSignedOn(DateTimeOffset signedUtc)
    {
        // The time is converted to UTC and formatted with the invariant culture, so the text is
        // the same on every machine, and seconds are dropped.
        return signedUtc.ToUniversalTime().ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture);
    }

    private static string OrDash(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? DASH : value;
    }
}

/// <summary>
/// The view of the signature page: the document's state, the approval rows
/// under it, and the seal verdict. Built from the effective lifecycle.
/// </summary>
public sealed class SignaturePageVM
{
    public static SignaturePageVM TryCreate(EffectiveLifecycle? lifecycle, string documentName, bool signaturesVerified)
    {
        if (lifecycle is null)
        {
            return null;
        }

        var approvals = lifecycle.Approvals ?? Array.Empty<ApprovalRecord>();
        // A draft with no approvals has no signature page. A draft that does have approvals still
        // gets one.
        if (lifecycle.State == EDocumentState.Draft && approvals.Count == 0)
        {
            return null;
        }

        return new SignaturePageVM(lifecycle, approvals, documentName, signaturesVerified);
    }

    private SignaturePageVM(EffectiveLifecycle lifecycle, IReadOnlyList<ApprovalRecord> approvals, string? documentName, bool signaturesVerified)
    {
        DocumentName = documentName ?? string.Empty;
        State = Describe(lifecycle.State);
        // Rows are ordered by signing time. The seal counts these rows, while the method caveat
        // reads the unordered approvals, which does not matter since a caveat does not depend on
        // order.
        Rows = approvals.OrderBy(a => a.SignedUtc).Select(a => new SignatureRowVM(a)).ToList();

        // Either a content change or an invalidated approval counts as a change for the seal
        // verdict.
        var changed = lifecycle.ContentChanged || lifecycle.ApprovalInvalidated;
        var verdict = SignatureSeal.Evaluate(Rows.Count, changed, signaturesVerified);
        SealStatus = verdict.Status;
        SealHeadline = verdict.Headline;
        SealSentence = verdict.Sentence;
        MethodCaveat = SigningTiers.Caveat(approvals.Select(a => a.Method));
    }

    public string DocumentName { get; }

    public string State { get; }

    public IReadOnlyList<SignatureRowVM> Rows { get; }

    public bool HasRows => Rows.Count > 0;

    /// <summary>
    /// The page's seal verdict, evaluated from the number of approvals, whether
    /// the content changed since, and whether the signatures were verified.
    /// </summary>
    public ESealStatus SealStatus { get; }

    public string SealHeadline { get; }

    public string SealSentence { get; }

    /// <summary>
    /// The caveat on the methods of signature used by the approvals, empty
    /// when none applies.
    /// </summary>
    public string MethodCaveat { get; }

    public bool HasMethodCaveat => MethodCaveat.Length > 0;

    private static string Describe(EDocumentState state)
    {
        // Any state not listed here, including unknown values, is shown as "Draft".
        return state switch
        {
            EDocumentState.InReview => "In review",
            EDocumentState.Approved => "Approved",
            _ => "Draft",
        };
    }
}
