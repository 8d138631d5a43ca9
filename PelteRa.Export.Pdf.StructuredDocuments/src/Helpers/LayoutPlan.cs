namespace PelteRa.Export.Pdf.StructuredDocuments.Helpers;

/// <summary>
/// Immutable per-document layout plan.
///
/// Equality is value-based (record) so plans can be compared for equivalence.
/// </summary>
/// <param name="Layout">
/// The <see cref="EPdfLayout"/> this plan was computed for.
/// </param>
/// <param name="Landscape">
/// True iff the plan uses landscape orientation.
/// </param>
/// <param name="PrintableWidth">
/// Page width available for body content in points.
/// </param>
/// <param name="PrintableHeight">
/// Page height available for body content in points, analogous to <see cref="PrintableWidth"/>.
/// </param>
/// <param name="BodyFontSize">
/// Body / list-table font size.
/// </param>
/// <param name="Bands">
/// Per-rule layout plans.
/// </param>
/// <param name="RichShare">
/// Sum of <see cref="PlannedBand.RichTextShare"/> across <see cref="Bands"/>.
/// </param>
/// <param name="TotalColumns">
/// Sum across <see cref="Bands"/> of <see cref="PlannedBand.ColumnCount"/>.
/// </param>
internal sealed record LayoutPlan(
    EPdfLayout Layout,
    bool Landscape,
    double PrintableWidth,
    double PrintableHeight,
    double BodyFontSize,
    IReadOnlyList<PlannedBand> Bands,
    double RichShare,
    int TotalColumns
);
