/*
 * Holds one table-of-contents entry: its title, nesting level and bookmark name.
 */
namespace PelteRa.Export.Pdf;

public sealed record PdfTocEntry(string Title, int Level, string Bookmark);
