/*
 * Renders structured-document items into MigraDoc content in two ways. Headings get an optional
 * muted prefix, a bookmark and per-level style overrides. Item blocks get a key line, rich-text
 * attributes, a borderless attribute table, outgoing trace links and a thin closing rule. The
 * constructor picks the key and type columns once from the export context, and every block then
 * shows them in its key line and leaves them out of its table. Rich text goes to the shared
 * RichTextRenderer, and other values are turned into text by ValueFormatter.
 */
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Common.RichText;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Items;
using PelteRa.Models.Projects;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;

namespace PelteRa.Export.Pdf.StructuredDocuments.Helpers;

/// <summary>
/// Renders the structured-document items (headings, attribute tables, free text).
/// </summary>
internal sealed class ItemRenderer
{
    /// <summary>
    /// Level 1 gets no indent, level 2 gets 12 points and level 3 gets 24.
    /// </summary>
    private const double LEVEL_INDENT = 12; // points per level beyond the top

    private readonly PdfExportContext m_context;
    private readonly LayoutPlan m_plan;
    private readonly HeadingRegistry m_headings;
    private readonly RichTextRenderer m_richText;
    /// <summary>
    /// This base size sets the key line, the type text and the heading prefix relative to the body
    /// text.
    /// </summary>
    private readonly double m_bodySize;

    // Key columns are shown as a line above each item's attribute strip rather than in it.
    private readonly IAttributesExportConfiguration? m_identifierColumn;

    /// <summary>
    /// Null when no Selection column is named exactly "Type". Every use checks for null, so no type
    /// text appears in that case.
    /// </summary>
    private readonly IAttributesExportConfiguration? m_typeColumn;

    public ItemRenderer(PdfExportContext context, LayoutPlan plan, HeadingRegistry headings, RichTextRenderer richText, double bodySize)
    {
        m_context = context;
        m_plan = plan;
        m_headings = headings;
        m_richText = richText;
        m_bodySize = bodySize;
        // The first ID-typed column is the key; only the first "Type" selection column is shown
        // beside it.
        m_identifierColumn = context.Columns.FirstOrDefault(c => c.Datatype == EAttributeDataType.ID);
        // FirstOrDefault yields null when nothing matches, so both key columns are optional.
        m_typeColumn = context.Columns.FirstOrDefault(c => c.Name == "Type" && c.Datatype == EAttributeDataType.Selection);
    }

    /// <summary>
    /// Renders a heading with its title-attribute prefix (number), style and bookmark.
    /// </summary>
    /// <param name="target">The headings container.</param>
    /// <param name="heading">The heading's roles.</param>
    /// <param name="decorate">An optional callback customizing the paragraph.</param>
    public void RenderHeading(ContentTarget target, HeadingInfo heading, Action<Paragraph>? decorate = null)
    {
        // For example, a level 3 heading is indented 24 points and a level 1 heading is not
        // indented.
        double indent = LEVEL_INDENT * (heading.Level - 1);

        // The document's level styles restyle the level's heading in place of the defaults.
        IStructuredDocumentLevelStyle? levelStyle = m_context.Document.Configuration.GetLevelStyle(heading.Level);

        // This local function serves both the rich and the plain heading path. Decorate runs
        // before the level style, so the level style wins on any font property that both of them
        // set.
        void FinishHeading(Paragraph paragraph)
        {
            paragraph.AddBookmark(heading.Bookmark);
            paragraph.Format.KeepWithNext = true;
            decorate?.Invoke(paragraph);
            if (levelStyle != null)
            {
                // A null, zero or negative size leaves the heading style's font size in place.
                if (levelStyle.FontSize is > 0)
                {
                    paragraph.Format.Font.Size = Unit.FromPoint(levelStyle.FontSize.Value);
                }

                if (levelStyle.Bold != null)
                {
                    paragraph.Format.Font.Bold = levelStyle.Bold.Value;
                }

                if (levelStyle.Italic != null)
                {
                    paragraph.Format.Font.Italic = levelStyle.Italic.Value;
                }

                // The colour changes only for a parseable six-digit hex value; otherwise the
                // style's colour stays.
                if (TryParseColor(levelStyle.Color, out Color color))
                {
                    paragraph.Format.Font.Color = color;
                }
            }
        }

        string style = HeadingRegistry.StyleForLevel(heading.Level);
        // Only the heading item's first rich-text attribute is considered.
        IRichTextAttributeValue? rich = RichValues(heading.Item).FirstOrDefault();
        // The rich value becomes the heading only when its first paragraph has text. Otherwise the
        // plain heading text is used and the rich body follows it.
        if (rich != null && RichTextRenderer.FirstParagraphText(rich.Value).Length > 0)
        {
            // A rich-text heading: its content follows the prefix and bookmark, in the heading style.
            m_richText.Render(target, rich.Value, indent, target.IsCell, style, heading.Prefix, FinishHeading);
            // Returning here keeps the plain heading paragraph below from being added as well.
            return;
        }

        Paragraph paragraph = target.AddParagraph();
        paragraph.Style = style;
        paragraph.Format.LeftIndent = Unit.FromPoint(indent);
        if (heading.Prefix != null)
        {
            AddPrefix(paragraph, heading.Prefix);
        }

        paragraph.AddText(heading.Text);
        FinishHeading(paragraph);

        // A rich value whose first paragraph is empty is still rendered under the plain heading,
        // without heading style, prefix or callback.
        if (rich != null)
        {
            m_richText.Render(target, rich.Value, indent, target.IsCell, null, null, null);
        }
    }

    /// <summary>
    /// Renders one item: key line, rich-text attributes, attribute strip, trace links and the closing rule.
    /// </summary>
    /// <param name="target">The container.</param>
    /// <param name="item">The item.</param>
    /// <param name="columns">The item's columns.</param>
    /// <param name="closingRule">Whether to close the item with a rule.</param>
    public void RenderBlock(ContentTarget target, IStructuredDocumentItem item, IReadOnlyList<IAttributesExportConfiguration> columns, bool closingRule)
    {
        // Clamping makes level 0 and level 1 both unindented; level 4 gives 36 points.
        double indent = LEVEL_INDENT * Math.Max(0, item.Level - 1);
        // Only a nonzero indent switches to a narrowed target.
        ContentTarget content = indent > 0 ? target.Narrowed(indent) : target;

        // The item's key value leads the block as a line rather than in a table.
        string identifier = m_identifierColumn != null ? ValueText(item, m_identifierColumn.Name) : string.Empty;
        string type = m_typeColumn != null ? ValueText(item, m_typeColumn.Name) : string.Empty;
        // The key line appears only when the identifier or the type has text.
        if (!ValueFormatter.IsEmptyText(identifier) || !ValueFormatter.IsEmptyText(type))
        {
            Paragraph key = content.AddParagraph();
            key.Format.LeftIndent = Unit.FromPoint(indent);
            key.Format.SpaceBefore = Unit.Zero;
            key.Format.SpaceAfter = Unit.FromPoint(2);
            key.Format.KeepWithNext = true;
            if (!ValueFormatter.IsEmptyText(identifier))
            {
                FormattedText idText = key.AddFormattedText(identifier.Trim());
                idText.Bold = true;
                // The identifier is bold and half a point above the body size; a 10-point body
                // gives 10.5.
                idText.Size = Unit.FromPoint(m_bodySize + 0.5);
            }

            if (!ValueFormatter.IsEmptyText(type))
            {
                // Three spaces separate the type from the identifier, and only when an identifier
                // precedes it.
                FormattedText typeText = key.AddFormattedText((ValueFormatter.IsEmptyText(identifier) ? string.Empty : "   ") + type.Trim());
                typeText.Color = PelteRaHouseStyle.MutedColor;
                // The type is one point below the body size but never below 7.5: a 10-point body
                // gives 9, and an 8-point body gives 7.5.
                typeText.Size = Unit.FromPoint(Math.Max(7.5, m_bodySize - 1));
            }
        }

        // The first rich-text attribute actually rendered has no caption, and each later one is
        // labelled with its column name. Columns skipped for lacking a rich value leave the flag
        // unchanged.
        bool first = true;
        foreach (IAttributesExportConfiguration column in columns.Where(c => c.Datatype == EAttributeDataType.RichText))
        {
            // The value is matched by column name, so a non-rich value under that name is skipped
            // as well.
            if (!(item.AttributeValues.FirstOrDefault(av => av.Name == column.Name) is IRichTextAttributeValue rich))
            {
                continue;
            }

            if (!first)
            {
                Paragraph label = content.AddParagraph(column.Name);
                label.Style = PelteRaHouseStyle.STYLE_CAPTION;
                label.Format.LeftIndent = Unit.FromPoint(indent);
                label.Format.KeepWithNext = true;
            }

            m_richText.Render(content, rich.Value, indent, false, null, null, null);
            first = false;
        }

        // The remainder of the attributes, compactly in one or two pairs per row, minus those shown above as the key value.
        List<KeyValuePair<string, string>> pairs = new();
        // Pairs keep the order of the columns list, and the table lays them out in that order.
        foreach (IAttributesExportConfiguration column in columns)
        {
            if (column.Datatype == EAttributeDataType.RichText)
            {
                continue;
            }

            // The key columns are excluded by name because their values already appear in the key
            // line.
            if (m_identifierColumn != null && column.Name == m_identifierColumn.Name)
            {
                continue;
            }

            if (m_typeColumn != null && column.Name == m_typeColumn.Name)
            {
                continue;
            }

            string text = ValueText(item, column.Name);
            // Empty values are dropped, so the table shows only filled attributes and is omitted
            // when none remain.
            if (ValueFormatter.IsEmptyText(text))
            {
                continue;
            }

            pairs.Add(new KeyValuePair<string, string>(column.Name, text));
        }

        if (pairs.Count > 0)
        {
            RenderStrip(content, pairs, indent);
        }

        if (m_context.Options.IncludeTraceLinks)
        {
            string links = TraceLinksText(item);
            if (links.Length > 0)
            {
                Paragraph paragraph = content.AddParagraph(links);
                paragraph.Style = PelteRaHouseStyle.STYLE_MUTED;
                paragraph.Format.LeftIndent = Unit.FromPoint(indent);
            }
        }

        // The rule is an empty paragraph with a 2-point font whose hairline bottom border draws
        // the line.
        if (closingRule)
        {
            Paragraph paragraph = content.AddParagraph();
            paragraph.Format.SpaceBefore = Unit.FromPoint(2);
            paragraph.Format.SpaceAfter = Unit.FromPoint(8);
            paragraph.Format.Font.Size = Unit.FromPoint(2);
            paragraph.Format.Borders.Bottom.Width = Unit.FromPoint(0.25);
            paragraph.Format.Borders.Bottom.Color = PelteRaHouseStyle.LightRuleColor;
        }
    }

    /// <summary>
    /// The outgoing trace links, listed by identifier (with the target document's file name when it lies in another document).
    /// </summary>
    public string TraceLinksText(IStructuredDocumentItem item)
    {
        // The result looks like "→ A-1, B-2 (Other doc)", with entries in relation order.
        List<string> entries = new();
        foreach (IStructuredDocumentItemRelation relation in item.OutgoingRelations)
        {
            // Relations whose target is not a structured-document item are ignored.
            if (relation.Target is not IStructuredDocumentItem target)
            {
                continue;
            }

            string id = TraceabilityAnalyzer.GetItemId(target);
            // An item without an ID is listed by the text from GetItemText, called with 40.
            if (id.Length == 0)
            {
                id = TraceabilityAnalyzer.GetItemText(target, 40);
            }

            // Only targets whose ID context is a different document get a file suffix.
            if (target.IdContext is IStructuredDocument targetDocument && targetDocument != m_context.Document)
            {
                // A file named "Sys_Spec.xml" is shown as "Sys Spec".
                string file = Path.GetFileNameWithoutExtension(targetDocument.File.Name).Replace('_', ' ');
                id = id + " (" + file + ")";
            }

            entries.Add(id);
        }

        // An empty string tells RenderBlock to add no links paragraph.
        return entries.Count > 0 ? "→ " + string.Join(", ", entries) : string.Empty;
    }

    private void RenderStrip(ContentTarget target, IReadOnlyList<KeyValuePair<string, string>> pairs, double indent)
    {
        Table table = target.AddTable();
        table.Borders.Visible = false;
        table.LeftPadding = Unit.Zero;
        table.RightPadding = Unit.FromPoint(6);
        table.TopPadding = Unit.FromPoint(1);
        table.BottomPadding = Unit.FromPoint(1);
        table.Rows.LeftIndent = Unit.FromPoint(indent);
        table.Format.SpaceAfter = Unit.FromPoint(4);
        // KeepTogether keeps the whole table on one page where it fits.
        table.KeepTogether = true;

        // The width is floored at 120 points, and 320 or more gives two pairs per row. With a
        // width of 500 and an indent of 12, available is 488, halfWidth is 244, nameWidth is
        // min(110, 78.08) = 78.08 and the value column is 165.92. With 300, there is one pair,
        // nameWidth is min(110, 96) = 96 and the value column is 204.
        double available = Math.Max(120, target.Width - indent);
        int pairsPerRow = available >= 320 ? 2 : 1;
        double halfWidth = available / pairsPerRow;
        double nameWidth = Math.Min(110, halfWidth * 0.32);
        for (int i = 0; i < pairsPerRow; i++)
        {
            table.AddColumn(Unit.FromPoint(nameWidth));
            table.AddColumn(Unit.FromPoint(halfWidth - nameWidth));
        }

        // Each row takes pairsPerRow pairs, so an odd count leaves the last row's second pair of
        // cells empty through the break below.
        for (int i = 0; i < pairs.Count; i += pairsPerRow)
        {
            Row row = table.AddRow();
            row.VerticalAlignment = VerticalAlignment.Top;
            for (int p = 0; p < pairsPerRow; p++)
            {
                int index = i + p;
                if (index >= pairs.Count)
                {
                    break;
                }

                // Pair p occupies cells 2p (name) and 2p+1 (value), matching the column pairs
                // added above.
                Paragraph name = row[2 * p].AddParagraph(pairs[index].Key);
                name.Style = PelteRaHouseStyle.STYLE_MUTED;
                name.Format.SpaceAfter = Unit.Zero;

                Paragraph value = row[2 * p + 1].AddParagraph(pairs[index].Value);
                value.Format.SpaceAfter = Unit.Zero;
                if (ValueFormatter.IsSymbolText(pairs[index].Value))
                {
                    // Values that ValueFormatter classifies as symbol text are set in its symbol
                    // font.
                    value.Format.Font.Name = ValueFormatter.SYMBOL_FONT;
                }
            }
        }
    }

    private void AddPrefix(Paragraph paragraph, string prefix)
    {
        // Two spaces separate the prefix from the heading text.
        FormattedText text = paragraph.AddFormattedText(prefix + "  ");
        text.Color = PelteRaHouseStyle.MutedColor;
        // Bold is cleared so the prefix stays light inside a bold heading style, and its size is
        // the body size but at least 8 points.
        text.Bold = false;
        text.Size = Unit.FromPoint(Math.Max(8, m_bodySize));
    }

    private string ValueText(IStructuredDocumentItem item, string attributeName)
    {
        // The first attribute with a matching name is used, and a missing attribute yields an
        // empty string.
        IAttributeValue? value = item.AttributeValues.FirstOrDefault(av => av.Name == attributeName);
        return value != null ? ValueFormatter.Text(value, item) : string.Empty;
    }

    private static IEnumerable<IRichTextAttributeValue> RichValues(IStructuredDocumentItem item)
    {
        return item.AttributeValues.OfType<IRichTextAttributeValue>();
    }

    // Parses a level style's colour: #RRGGBB (a leading # optional) into a MigraDoc colour.
    private static bool TryParseColor(string? hex, out Color color)
    {
        // Black is the fallback whenever parsing fails, though callers act only on a true result.
        color = Colors.Black;
        if (string.IsNullOrWhiteSpace(hex))
        {
            return false;
        }

        // For example, "#1A2B3C" becomes "1A2B3C", giving r = 26, g = 43 and b = 60.
        string digits = hex!.Trim().TrimStart('#');
        if (digits.Length != 6)
        {
            return false;
        }

        // Convert.ToByte throws on non-hex characters, and the catch turns that into a false
        // result.
        try
        {
            byte r = Convert.ToByte(digits.Substring(0, 2), 16);
            byte g = Convert.ToByte(digits.Substring(2, 2), 16);
            byte b = Convert.ToByte(digits.Substring(4, 2), 16);
            color = new Color(r, g, b);
            return true;
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>
/// One column exactly as planned: the column, its width, roles, and source index.
/// </summary>
internal sealed record PlannedColumn(IAttributesExportConfiguration Config, double Width, bool IsWrapping, bool IsIdentifier, int SourceIndex);

/// <summary>
/// One band of an item's attribute strip: its columns and the range of source indices it covers.
/// </summary>
internal sealed record PlannedBand(IReadOnlyList<PlannedColumn> Columns, int FirstSourceIndex, int LastSourceIndex);
