/*
 * Document lifecycle state, approved flag and its list of approvals.
 */
namespace PelteRa.Export.Pdf.StructuredDocuments;

public sealed record PdfLifecycleInfo(
    string State,
    bool IsApproved,
    IReadOnlyList<PdfApprovalInfo> Approvals);
