using System.Collections.Generic;
using System.Linq;
using PelteRa.Models.Components.StructuredDocuments.Items;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Common.RichText;


namespace PelteRa.Export.Pdf.StructuredDocuments.Helpers;

/// <summary>
///     A heading's resolved presentation data: its outline level (from Level), its display text and a stable
///     PDF destination name for bookmarks and table-of-contents links.
/// </summary>
internal sealed record HeadingInfo(IStructuredDocumentItem Item, int Level, string Text, string Bookmark, string? Prefix);

/// <summary>
///     Registry of heading items, keyed by identifier, created once per export from the context's ExportedItems.
/// </summary>
internal sealed class HeadingRegistry
{
    /// <summary>Registry keyed by heading identifier.</summary>
    private readonly Dictionary<System.Guid, HeadingInfo> m_headings = new();

    /// <summary>
    ///     Creates the registry in context.ExportedItems order from the heading and title items, resolving level,
    ///     text and the column-derived section prefix.
    /// </summary>
    public HeadingRegistry(PdfExportContext context)
    {
        // A null column name (no ID column configured) disables prefixes entirely and lets every
        // plain attribute compete for the heading text.
        string? identifierColumn = context.Columns.FirstOrDefault(c => c.Datatype == EAttributeDataType.ID)?.Name;
        string? richColumn = context.Columns.FirstOrDefault(c => c.Datatype == EAttributeDataType.RichText)?.Name;
        foreach (IStructuredDocumentItem item in context.ExportedItems)
        {
            if (!item.IsHeadingItem())
            {
                continue;
            }

            string text = HeadingText(item, richColumn, identifierColumn);
            string? prefix = null;
            if (identifierColumn != null)
            {
                string raw = item.AttributeValues
                    .FirstOrDefault(av => av.Name == identifierColumn) is IPlainTextAttributeValue plain
                    ? plain.Value ?? string.Empty
                    : string.Empty;
                if (!ValueFormatter.IsEmptyText(raw))
                {
                    prefix = raw.Trim();
                }
            }

            // Runs even when the ID value is the chosen heading text, so an ID-derived title never
            // also appears as its own prefix.
            prefix = UsefulPrefix(prefix, text);
            // Indexing by UniqueId means a repeated identifier overwrites the earlier entry's data
            // but keeps its original position in enumeration order. Levels are clamped to 1..9,
            // e.g. 0 becomes 1 and 12 becomes 9.
            m_headings[item.UniqueId] = new HeadingInfo(item, System.Math.Clamp(item.Level, 1, 9), text, BookmarkName(item.UniqueId), prefix);
        }
    }

    /// <summary>
    ///     All headings, in document order.
    /// </summary>
    public IReadOnlyList<HeadingInfo> Headings => m_headings.Values.ToList();

    /// <summary>
    ///     Number of headings.
    /// </summary>
    public int Count => m_headings.Count;

    /// <summary>
    ///     Heading data for an item, or null when the item is not a registered heading.
    /// </summary>
    public HeadingInfo? Find(IStructuredDocumentItem item) => m_headings.TryGetValue(item.UniqueId, out HeadingInfo? info) ? info : null;

    /// <summary>
    ///     PDF destination name for the heading with the given identifier, or null when it is not a heading.
    /// </summary>
    public string? BookmarkFor(System.Guid itemId) => m_headings.TryGetValue(itemId, out HeadingInfo? info) ? info.Bookmark : null;

    /// <summary>
    ///     Document-ordered table-of-contents entries for all heading items except title items.
    /// </summary>
    public IReadOnlyList<PdfTocEntry> TocEntries() =>
        m_headings.Values
            .Where(h => !h.Item.IsTitleItem())
            .Select(h => new PdfTocEntry(h.Prefix == null ? h.Text : h.Prefix + "  " + h.Text, h.Level, h.Bookmark))
            .ToList();

    /// <summary>
    ///     Keeps a column-derived prefix when it is considered useful (absent or long prefixes, and prefixes the
    ///     text already starts with, are suppressed).
    /// </summary>
    private static string? UsefulPrefix(string? prefix, string text)
    {
        if (string.IsNullOrWhiteSpace(prefix))
        {
            return null;
        }
        string value = prefix!.Trim();
        // Case-insensitive, so prefix "1.2" is dropped for text "1.2 Scope", avoiding "1.2  1.2
        // Scope" in the table of contents.
        if (text.StartsWith(value, System.StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // A prefix is treated as a short section number: anything over 24 characters, or over 12
        // with a space, reads as prose. For example "Section 4.1" (11 chars) is kept, "Chapter
        // three intro" (19 chars, spaced) is not.
        if (value.Length > 24 || (value.Contains(' ') && value.Length > 12))
        {
            return null;
        }
        return value;
    }

    /// <summary>
    ///     Returns the stable PDF destination name for a heading: "item-" + the identifier as 32 hex digits
    ///     without dashes (N format). Unique and linkable within one document.
    /// </summary>
    public static string BookmarkName(System.Guid itemId) => "item-" + itemId.ToString("N");

    /// <summary>
    ///     Returns the paragraph style for a heading level: 1->Heading1, 2->Heading2, other (3..9)->Heading3.
    /// </summary>
    public static string StyleForLevel(int level) =>
        level switch
        {
            1 => PelteRaHouseStyle.STYLE_HEADING_1,
            2 => PelteRaHouseStyle.STYLE_HEADING_2,
            _ => PelteRaHouseStyle.STYLE_HEADING_3,
        };

    /// <summary>
    ///     Resolves heading display text: first paragraph of a configured RichText attribute, then the first
    ///     RichText attribute value with non-empty first paragraph, then first non-ID plain attribute with
    ///     non-empty value, then the ID attribute value, else "Untitled section".
    /// </summary>
    private static string HeadingText(IStructuredDocumentItem item, string? richColumn, string? identifierColumn)
    {
        if (richColumn != null)
        {
            // A configured rich column whose value is not rich text, or whose first paragraph is
            // empty, falls through to the generic search rather than failing.
            if (item.AttributeValues.FirstOrDefault(av => av.Name == richColumn) is IRichTextAttributeValue configuredRich)
            {
                string configuredText = RichTextRenderer.FirstParagraphText(configuredRich.Value);
                if (configuredText.Length > 0)
                {
                    return configuredText;
                }
            }
        }
        // This scan can revisit the configured column; that is harmless because an empty first
        // paragraph is skipped again.
        foreach (IAttributeValue av in item.AttributeValues)
        {
            if (av is IRichTextAttributeValue rich)
            {
                string text = RichTextRenderer.FirstParagraphText(rich.Value);
                if (text.Length > 0)
                {
                    return text;
                }
            }
        }
        foreach (IAttributeValue av in item.AttributeValues)
        {
            // The ID column is excluded here so a meaningful label wins over the identifier; the
            // identifier is only a last resort below.
            if (av is IPlainTextAttributeValue plain && av.Name != identifierColumn)
            {
                string text = plain.Value ?? string.Empty;
                if (!ValueFormatter.IsEmptyText(text))
                {
                    return text.Trim();
                }
            }
        }
        if (identifierColumn != null)
        {
            if (item.AttributeValues.FirstOrDefault(av => av.Name == identifierColumn) is IPlainTextAttributeValue idPlain)
            {
                string text = idPlain.Value ?? string.Empty;
                if (!ValueFormatter.IsEmptyText(text))
                {
                    return text.Trim();
                }
            }
        }
        // Guarantees non-empty text, so every table-of-contents entry and bookmark has a visible
        // label.
        return "Untitled section";
    }
}
