using System.Collections.Generic;

namespace PelteRa.Assessment.Core.Versioning;

/// <summary>Read-only lifecycle state derived from stored metadata and live content hash.</summary>
/// <param name="State">Effective lifecycle state after optional evidence overlay.</param>
/// <param name="StoredState">Stored lifecycle state before content-drift overlay.</param>
/// <param name="ContentChanged">True when live content differs from the stored signed snapshot.</param>
/// <param name="ApprovalInvalidated">True when an InReview document has unattributed drift after approval.</param>
/// <param name="Approvals">Signed approvals attached to the stored snapshot or pending signature candidate.</param>
/// <param name="RequiredApprovals">Approval count required by project policy.</param>
public sealed record EffectiveLifecycle(
    EDocumentState State,
    EDocumentState StoredState,
    bool ContentChanged,
    bool ApprovalInvalidated,
    IReadOnlyList<ApprovalRecord> Approvals,
    int RequiredApprovals = 1)
{
    /// <summary>True when review content is present but the signed approval threshold has not been reached.</summary>
    public bool IsPendingSignatures => State == EDocumentState.InReview && Approvals.Count > 0 && Approvals.Count < RequiredApprovals;
}
