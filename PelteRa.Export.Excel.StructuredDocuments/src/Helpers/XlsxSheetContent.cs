/*
 * Holds one sheet's name, header texts, typed rows and column widths.
 */
namespace PelteRa.Export.Excel.StructuredDocuments.Helpers;

internal sealed record XlsxSheetContent(
    string Name,
    IReadOnlyList<string> Headers,
    IReadOnlyList<IReadOnlyList<XlsxValue>> Rows,
    IReadOnlyList<double> ColumnWidths);
