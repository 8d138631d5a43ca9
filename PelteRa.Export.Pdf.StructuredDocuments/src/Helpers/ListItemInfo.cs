using RichText = PelteRa.Models.Common.RichText;

namespace PelteRa.Export.Pdf.StructuredDocuments.Helpers;

/// <summary>
/// Why: describes one list item's marker -- its list type, position, nesting depth and marker gutter.
/// </summary>
internal sealed class ListItemInfo(RichText.ERichTextListType listType, int index, int depth, double markerGutter)
{
    public RichText.ERichTextListType ListType { get; } = listType;

    public int Index { get; } = index;

    public int Depth { get; } = depth;

    public double MarkerGutter { get; } = markerGutter;
}
