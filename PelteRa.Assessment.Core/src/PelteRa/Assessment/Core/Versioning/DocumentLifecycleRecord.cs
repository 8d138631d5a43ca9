using System;
using System.Collections.Generic;

namespace PelteRa.Assessment.Core.Versioning;

/// <summary>Signed lifecycle metadata for one tracked document.</summary>
/// <param name="Path">Project-relative document path.</param>
/// <param name="State">Stored lifecycle state from metadata.</param>
/// <param name="ContentSha256">SHA-256 hash of the document content at the signed snapshot point.</param>
/// <param name="Actor">Actor responsible for the signed snapshot.</param>
/// <param name="ChangedUtc">Timestamp of the signed snapshot.</param>
/// <param name="Approvals">Approval events recorded for this snapshot.</param>
/// <param name="LastKnownHash">Most recent known hash for a tracked document that is not signed.</param>
/// <param name="LastKnownUtc">Most recent known timestamp for a tracked document that is not signed.</param>
/// <param name="DocumentId">Stable document identity used to follow renames.</param>
/// <param name="UnattributedChangeUtc">Timestamp of unsigned content drift for an approved document.</param>
/// <param name="Receipt">Signed save receipt for this document snapshot, if one exists.</param>
/// <param name="RequiredApprovals">Approval count required by project policy for effective state derivation.</param>
public sealed record DocumentLifecycleRecord(
    string Path,
    EDocumentState State,
    string ContentSha256,
    string Actor,
    DateTimeOffset ChangedUtc,
    IReadOnlyList<ApprovalRecord> Approvals,
    string? LastKnownHash = null,
    DateTimeOffset? LastKnownUtc = null,
    Guid? DocumentId = null,
    DateTimeOffset? UnattributedChangeUtc = null,
    SaveReceipt? Receipt = null,
    int? RequiredApprovals = null)
{
    /// <summary>True when at least one signed approval exists.</summary>
    public bool IsSigned => Approvals.Count > 0;
}
