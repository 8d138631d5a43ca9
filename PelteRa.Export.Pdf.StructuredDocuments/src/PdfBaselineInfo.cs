/*
 * Baseline record holding a name and its creation time.
 */
namespace PelteRa.Export.Pdf.StructuredDocuments;

public sealed record PdfBaselineInfo(string Name, DateTimeOffset CreatedUtc);
