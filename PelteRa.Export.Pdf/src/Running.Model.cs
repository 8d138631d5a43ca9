/*
 * Holds left and right header and footer text, plus a watermark string.
 */
namespace PelteRa.Export.Pdf;

public sealed record PdfRunningModel(
   string HeaderLeft,
   string HeaderRight,
   string FooterLeft,
   string FooterRight,
   string Watermark);
