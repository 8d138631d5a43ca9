namespace PelteRa.Assessment.Core.StructuredDocuments;

/// <summary>
/// One aligned row: the item as it stands in each document, how the row stands to the two, and the
/// attribute changes the pairing cannot carry as text.
/// </summary>
public sealed record AlignedRow(
    StrDocItem? Left,
    StrDocItem? Right,
    RowKind Kind,
    IReadOnlyList<StrDocAttributeChange> AttributeChanges)
{
    /// <summary>The item's stable identifier, whichever side it is on.</summary>
    public string ItemId => Left?.Id ?? Right?.Id ?? string.Empty;

    /// <summary>The item's formal class, whichever side it is on.</summary>
    public string ItemType => Left?.Type ?? Right?.Type ?? string.Empty;
}
