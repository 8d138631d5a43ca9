/*
 * Immutable record of layout and content choices for a PDF export, defaulting to a table layout on
 * landscape A4 with a 9-point body font; Normalized returns a copy with a usable font size.
 */
namespace PelteRa.Export.Pdf.StructuredDocuments;

public sealed record PdfExportOptions
{
    public const double MIN_BODY_FONT_SIZE = 8.0;
    public const double MAX_BODY_FONT_SIZE = 11.0;

    public static PdfExportOptions Default { get; } = new PdfExportOptions();

    public EPdfLayout Layout { get; init; } = EPdfLayout.Table;

    public EPdfOrientation Orientation { get; init; } = EPdfOrientation.Landscape;

    public EPdfPageSize PageSize { get; init; } = EPdfPageSize.A4;

    public double BodyFontSize { get; init; } = 9.0;

    public bool FillPageWidth { get; init; } = true;

    public bool IncludeCover { get; init; } = true;

    public bool IncludeTableOfContents { get; init; } = true;

    public bool WatermarkWhenNotApproved { get; init; } = true;

    public bool ZebraRows { get; init; }

    public bool IncludeTraceLinks { get; init; }

    public PdfExportOptions Normalized()
    {
        // A non-finite size such as NaN falls back to 9; it is then rounded to a half point and
        // clamped to 8–11, so 10.3 gives 10.5 and 14 gives 11.
        var size = double.IsFinite(BodyFontSize) ? BodyFontSize : 9.0;
        size = Math.Clamp(Math.Round(size * 2.0) / 2.0, MIN_BODY_FONT_SIZE, MAX_BODY_FONT_SIZE);
        return this with { BodyFontSize = size };
    }
}
