/*
 * Approval entry: role, signer name, signing time, optional assurance and waiver.
 */
namespace PelteRa.Export.Pdf.StructuredDocuments;

public sealed record PdfApprovalInfo(
    string Role,
    string Name,
    DateTimeOffset SignedUtc,
    string? Assurance = null,
    string? WaiverId = null);
