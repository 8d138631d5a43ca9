/*
 * Holds the title, subtitle, ordered key-value metadata and footnote for a cover page.
 */
namespace PelteRa.Export.Pdf;

public sealed record PdfCoverModel(
   string Title,
   string Subtitle,
   IReadOnlyList<KeyValuePair<string, string>> Metadata,
   string Footnote);
