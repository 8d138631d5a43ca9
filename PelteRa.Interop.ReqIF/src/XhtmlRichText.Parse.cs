using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using PelteRa.Models.Common.RichText;
using Utilities.DotNet.Collections;

namespace PelteRa.Interop.ReqIF;

/// <summary>XHTML parsing — reads the XHTML tree back into model blocks.</summary>
public static partial class XhtmlRichText
    {
    /// <summary>
    /// The part of a block's effective text style that can be carried as distinguishing XHTML markup. It is the inherited style,
    /// block or inline, resolved against what the source element says about itself.
    /// </summary>
    private readonly record struct EffectiveStyle(bool Bold, bool Italic, bool Underline, double? FontSizeFactor)
        {
        /// <summary>The inherited style of a block, which has not yet met any markup of its own.</summary>
        public static EffectiveStyle Of(IRichTextBlock block)
            => new(block is IRichTextFlowContentStyleDef s && s.Bold == true,
                   block is IRichTextFlowContentStyleDef s2 && s2.Italic == true,
                   block is IRichTextFlowContentStyleDef s3 && s3.Underline == true,
                   block is IRichTextFlowContentStyleDef s4 ? s4.FontSizeFactor : null);

        /// <summary>Its inline styling met with the markup nested inside it, which takes precedence; a <see langword="null"/> on one side keeps the style met so far.</summary>
        public EffectiveStyle MergedWith(IRichTextFlowContentStyleDef inner)
            => new(inner.Bold ?? Bold, inner.Italic ?? Italic, inner.Underline ?? Underline,
                   inner.FontSizeFactor ?? FontSizeFactor);

        /// <summary>The CSS marking this effective font-size, or <see langword="null"/> when it is the default and can be left alone.</summary>
        public string? FontSizeCss()
            => FontSizeFactor is { } factor && Math.Abs(factor - 1d) >= 0.001
                ? FormattableString.Invariant($"font-size:{Math.Round(factor * 100d)}%")
                : null;
        }

    /// <summary>Typographic emphases accumulated from nested XHTML markup while reading flow content.</summary>
    private readonly record struct Emphasis(bool Bold, bool Italic, bool Underline, double? FontSizeFactor = default);

    /// <summary>Appends a converted paragraph to its container's block list when it holds any content.</summary>
    private static void FlushParagraph(IListEx<IRichTextBlock> blocks, RichTextParagraph paragraph)
        {
        // Empty paragraphs are dropped, so block elements with nothing inside them add no block.
        if (paragraph.Contents.Count > 0) blocks.Add(paragraph);
        }

    /// <summary>Walks the children of an element, writing inline content into the running <paramref name="paragraph"/> and flushing it at each block boundary.</summary>
    private static void AppendInto(IListEx<IRichTextBlock> blocks, ref RichTextParagraph paragraph, XElement element, Emphasis emphasis,
        IReadOnlyDictionary<string, byte[]>? embeddedFiles, ref bool lossy)
        {
        foreach (XNode node in element.Nodes())
            {
            if (node is XText text)
                {
                string value = Collapse(text.Value);
                // Text is collapsed but not trimmed, so the space between runs such as "a
                // <b>b</b>" is kept.
                if (value.Length > 0) paragraph.Contents.Add(Run(value, emphasis));
                continue;
                }

            if (node is not XElement child) continue;

            switch (child.Name.LocalName.ToLowerInvariant())
                {
                case "div" or "p":
                    FlushParagraph(blocks, paragraph);
                    // The paragraph is replaced before its style is applied, so alignment from a
                    // div never leaks into the content that follows it.
                    paragraph = new();
                    ApplyParagraphStyle(paragraph, (string?)child.Attribute("style"));
                    // The div or p style is read twice: as block alignment and indent, and as
                    // inherited character emphasis for its content.
                    AppendInto(blocks, ref paragraph, child, WithStyle(emphasis, (string?)child.Attribute("style")), embeddedFiles, ref lossy);
                    FlushParagraph(blocks, paragraph);
                    // The content after the closing tag starts a new paragraph, so text that
                    // follows a block is never merged into it.
                    paragraph = new();
                    break;

                case "br":
                    paragraph.Contents.Add(new RichTextLineBreak());
                    break;

                case "strong" or "b":
                    AppendInto(blocks, ref paragraph, child, emphasis with { Bold = true }, embeddedFiles, ref lossy);
                    break;

                case "em" or "i":
                    AppendInto(blocks, ref paragraph, child, emphasis with { Italic = true }, embeddedFiles, ref lossy);
                    break;

                case "u":
                    AppendInto(blocks, ref paragraph, child, emphasis with { Underline = true }, embeddedFiles, ref lossy);
                    break;

                case "span":
                    AppendInto(blocks, ref paragraph, child, WithStyle(emphasis, (string?)child.Attribute("style")), embeddedFiles, ref lossy);
                    break;

                case "a":
                    // The href is dropped and only the link text is kept; the reader never
                    // produces a hyperlink.
                    AppendInto(blocks, ref paragraph, child, emphasis, embeddedFiles, ref lossy);
                    break;

                case "ul" or "ol":
                    FlushParagraph(blocks, paragraph);
                    paragraph = new();
                    bool ordered = child.Name.LocalName.Equals("ol", StringComparison.OrdinalIgnoreCase);
                    RichTextList list = new() { ListType = ordered ? ERichTextListType.Numbered : ERichTextListType.Bullet };
                    // Only li children become items; any other direct child of the list is skipped
                    // without a lossy report.
                    foreach (XElement item in child.Elements().Where(e => e.Name.LocalName.Equals("li", StringComparison.OrdinalIgnoreCase)))
                        {
                        RichTextListItem listItem = new();
                        RichTextParagraph itemParagraph = new();
                        AppendInto(listItem.Blocks, ref itemParagraph, item, emphasis, embeddedFiles, ref lossy);
                        FlushParagraph(listItem.Blocks, itemParagraph);
                        // An empty li still becomes an item holding one empty paragraph, so the
                        // item count is kept.
                        if (listItem.Blocks.Count == 0) listItem.Blocks.Add(new RichTextParagraph());
                        list.Items.Add(listItem);
                        }
                    // A list with no li children adds nothing.
                    if (list.Items.Count > 0) blocks.Add(list);
                    break;

                case "table":
                    FlushParagraph(blocks, paragraph);
                    paragraph = new();
                    RichTextTable? table = ReadTable(child, emphasis, embeddedFiles, ref lossy);
                    if (table is not null) blocks.Add(table);
                    break;

                case "object":
                    // An object names its attachment by data URI or by archive path: image bytes become an image, anything
                    // else keeps the object's label as text.
                    string? reference = (string?)child.Attribute("data");
                    byte[]? attached = null;
                    // Data URIs are decoded whether or not archive parts were given; any other
                    // reference needs the dictionary, and the lookup is by exact key.
                    if (reference is not null && reference.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                        attached = TryDecodeDataUri(reference);
                    else if (reference is not null && embeddedFiles is not null)
                        embeddedFiles.TryGetValue(reference, out attached);

                    // Bytes that do not start with a known image signature fall back to the
                    // object's text label, as a non-image attachment does.
                    if (attached is not null && SniffImageFormat(attached).ContentType != "application/octet-stream")
                        {
                        (double width, double height) = ImageDimensions(child, attached);
                        // The constructor takes height before width.
                        paragraph.Contents.Add(new RichTextImage(attached, height, width));
                        }
                    else
                        { lossy = true; string label = Collapse(child.Value); if (label.Length > 0) paragraph.Contents.Add(Run(label, emphasis)); }

                    break;

                default:
                    // An unknown element's markup is flattened: child.Value joins all descendant
                    // text, so nested blocks or lists inside it become one run.
                    lossy = true; // an unknown tag: keep its content, as inline text, rather than dropping it
                    string value = Collapse(child.Value);
                    if (value.Length > 0) paragraph.Contents.Add(Run(value, emphasis));
                    break;
                }
            }
        }

    /// <summary>
    /// The explicit width asserted by a style attribute value, as numeric pixels, or 0 when the value declares none; read
    /// for colgroup column widths.
    /// </summary>
    private static double WidthOf(string? style)
        {
        if (string.IsNullOrWhiteSpace(style)) return 0;

        foreach (string declaration in style.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
            int colon = declaration.IndexOf(':');
            // The property name is trimmed and lowercased, so " Width : 40px" matches.
            if (colon < 0 || declaration[..colon].Trim().ToLowerInvariant() != "width") continue;

            string value = declaration[(colon + 1)..].Trim().ToLowerInvariant();
            // Only pixel widths count; "50%" or "10em" give 0, which means unset.
            if (value.EndsWith("px", StringComparison.Ordinal) && double.TryParse(value[..^2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double width)) return width;
            }

        return 0;
        }

    /// <summary>Decodes the payload of a <c>data:</c> URI, or <see langword="null"/> when it is not a base64 payload.</summary>
    private static byte[]? TryDecodeDataUri(string dataUri)
        {
        int comma = dataUri.IndexOf(',');
        // A data URI without a base64 marker returns null and is never percent-decoded.
        if (comma < 0 || !dataUri[..comma].Contains("base64", StringComparison.OrdinalIgnoreCase)) return null;

        try { return Convert.FromBase64String(dataUri[(comma + 1)..]); }
        catch (FormatException) { return null; }
        }

    /// <summary>Creates a run of text carrying the accumulated emphasis; normal formatting is left unset so it inherits.</summary>
    private static RichTextRun Run(string text, Emphasis emphasis)
        {
        RichTextRun run = new(text);
        // Only true is written; false stays unset, so a run inside a bold paragraph still inherits
        // bold.
        if (emphasis.Bold) run.Bold = true;
        if (emphasis.Italic) run.Italic = true;
        if (emphasis.Underline) run.Underline = true;
        if (emphasis.FontSizeFactor is { } factor) run.FontSizeFactor = factor;
        return run;
        }

    /// <summary>Applies a <c>text-align</c>/<c>margin-left</c> CSS style value to a block's alignment and indent. Only
    /// <c>text-align</c>, <c>margin-left</c> and <c>padding-left</c> are read; everything else in the declaration block is silently ignored.</summary>
    private static void ApplyParagraphStyle(RichTextParagraph paragraph, string? style)
        {
        if (string.IsNullOrWhiteSpace(style)) return;

        foreach (string declaration in style.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
            int colon = declaration.IndexOf(':');
            if (colon < 0) continue;

            string property = declaration[..colon].Trim().ToLowerInvariant();
            string value = declaration[(colon + 1)..].Trim().ToLowerInvariant();

            switch (property)
                {
                case "text-align":
                    // An unknown value keeps the current alignment rather than resetting it.
                    paragraph.Alignment = value switch
                        {
                        "right" => ERichTextAlignment.Right,
                        "center" => ERichTextAlignment.Center,
                        "justify" => ERichTextAlignment.Justify,
                        "left" => ERichTextAlignment.Left,
                        _ => paragraph.Alignment,
                        };
                    break;
                case "margin-left" or "padding-left":
                    // A zero, negative or non-pixel indent is ignored.
                    if (value.EndsWith("px", StringComparison.Ordinal) && double.TryParse(value[..^2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double indent) && indent > 0)
                        paragraph.Indent = indent;
                    break;
                }
            }
        }

    /// <summary>Applies a CSS <c>style</c> attribute's character formatting (<c>font-weight</c>,
    /// <c>font-style</c>, <c>text-decoration</c>, <c>font-size</c>) onto the accumulated flow emphasis. Only those properties are read;
    /// everything else in the declaration block is silently ignored.</summary>
    private static Emphasis WithStyle(Emphasis emphasis, string? style)
        {
        if (string.IsNullOrWhiteSpace(style)) return emphasis;

        foreach (string declaration in style.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
            int colon = declaration.IndexOf(':');
            if (colon < 0) continue;

            string property = declaration[..colon].Trim().ToLowerInvariant();
            string value = declaration[(colon + 1)..].Trim().ToLowerInvariant();

            switch (property)
                {
                case "font-weight":
                    // A numeric weight of 600 or more counts as bold, so 600, 700 and 900 do and
                    // 500 does not.
                    if (value == "bold" || value == "bolder" || (int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int weight) && weight >= 600))
                        emphasis = emphasis with { Bold = true };
                    break;
                case "font-style":
                    if (value == "italic" || value == "oblique") emphasis = emphasis with { Italic = true };
                    break;
                case "text-decoration" or "text-decoration-line":
                    // This is a substring match, so "underline overline" also counts.
                    if (value.Contains("underline")) emphasis = emphasis with { Underline = true };
                    break;
                case "font-size":
                    // The web form of a font-size factor (rounded percent of the default); only a positive percentage is
                    // carried, and anything else leaves the size as it stood.
                    if (value.EndsWith("%", StringComparison.Ordinal) && double.TryParse(value[..^1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double percent) && percent > 0)
                        emphasis = emphasis with { FontSizeFactor = percent / 100d };
                    break;
                }
            }

        return emphasis;
        }

    /// <summary>Reads a <c>&lt;table&gt;</c> element into a portable <see cref="RichTextTable"/>, or returns <see
    /// langword="null"/> when it yields no rows. Column widths are carried when a <c>&lt;colgroup&gt;</c>'s
    /// <c>&lt;col&gt;</c> children declare <c>width</c> via an inline <c>style</c> value; an absent colgroup leaves
    /// every column's width at <c>0</c> (the model's unset value). Each <c>&lt;td&gt;</c>/<c>&lt;th&gt;</c> cell is read
    /// through the per-block <see cref="AppendInto"/>, starting a fresh <see cref="RichTextParagraph"/> per cell; a
    /// <c>&lt;th&gt;</c> cell has bold added to its emphasis.</summary>
    private static RichTextTable? ReadTable(XElement tableElement, Emphasis emphasis, IReadOnlyDictionary<string, byte[]>? embeddedFiles, ref bool lossy)
        {
        RichTextTable table = new();
        uint gridWidth = 0;

        foreach (XElement row in TableRows(tableElement))
            {
            RichTextTableRow tableRow = new();
            uint currentColumn = 0;

            foreach (XElement cell in row.Elements().Where(e => IsName(e, "td") || IsName(e, "th")))
                {
                RichTextTableCell tableCell = new()
                    {
                    ColumnSpan = SpanOf(cell, "colspan"),
                    RowSpan = SpanOf(cell, "rowspan"),
                    };
                RichTextParagraph paragraph = new();
                // A th cell is read as bold, so header cells come back as bold body cells.
                AppendInto(tableCell.Blocks, ref paragraph, cell, IsName(cell, "th") ? emphasis with { Bold = true } : emphasis, embeddedFiles, ref lossy);
                FlushParagraph(tableCell.Blocks, paragraph);
                if (tableCell.Blocks.Count == 0) tableCell.Blocks.Add(new RichTextParagraph());
                tableRow.Cells.Add(tableCell);
                // The span is counted, so a row of a 2-span cell and a 1-span cell is 3 columns
                // wide.
                currentColumn += tableCell.ColumnSpan;
                }

            // Rows with no cells are skipped, so they do not appear in the model at all.
            if (tableRow.Cells.Count == 0) continue;

            // The grid is as wide as the widest row, and row spans from earlier rows are not
            // counted.
            gridWidth = Math.Max(gridWidth, currentColumn);
            table.Rows.Add(tableRow);
            }

        if (table.Rows.Count == 0) return null;

        List<double> widths = tableElement.Elements()
            .Where(e => IsName(e, "colgroup"))
            .SelectMany(g => g.Elements().Where(e => IsName(e, "col")))
            .Select(c => WidthOf((string?)c.Attribute("style")))
            .ToList();

        for (uint column = 0; column < gridWidth; column++)
            {
            // A grid column with no matching col gets width 0, and extra col elements are ignored.
            double width = column < widths.Count ? widths[(int)column] : 0d;
            table.Columns.Add(width > 0 ? new() { Width = width } : new RichTextTableColumn());
            }

        return table;
        }

    /// <summary>A table's rows, both the direct <c>&lt;tr&gt;</c> children and the ones nested in a logical row group.</summary>
    private static IEnumerable<XElement> TableRows(XElement tableElement)
        {
        foreach (XElement section in tableElement.Elements())
            {
            // Rows directly under the table and rows inside thead, tbody or tfoot are returned in
            // document order; deeper nesting is not searched.
            if (IsName(section, "tr")) { yield return section; continue; }

            if (IsName(section, "thead") || IsName(section, "tbody") || IsName(section, "tfoot"))
                foreach (XElement row in section.Elements().Where(e => IsName(e, "tr"))) yield return row;
            }
        }

    /// <summary>Whether the element carries the named tag, in any case.</summary>
    private static bool IsName(XElement element, string localName) => element.Name.LocalName.Equals(localName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A table cell's column or row extent; an absent or unusable value counts for the single one it always occupies, and a
    /// larger one is clamped as HTML clamps it (1000 for <c>colspan</c>, 65534 for <c>rowspan</c>).
    /// </summary>
    private static uint SpanOf(XElement cell, string attribute)
        => uint.TryParse((string?)cell.Attribute(attribute), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out uint span) && span > 0
            ? Math.Min(span, attribute.Equals("colspan", StringComparison.OrdinalIgnoreCase) ? 1000u : 65534u)
            : 1u;

    /// <summary>
    /// The size of an image object: its own <c>width</c>/<c>height</c> attributes when both are given, otherwise the pixel
    /// size of a PNG for whichever is missing, otherwise 300 by 200.
    /// </summary>
    private static (double Width, double Height) ImageDimensions(XElement objectElement, byte[] bytes)
        {
        double? width = ParseDimension((string?)objectElement.Attribute("width"));
        double? height = ParseDimension((string?)objectElement.Attribute("height"));

        // An explicit size is used as is only when both sides are given; a missing side is filled
        // from the PNG header.
        if (width > 0 && height > 0) return (width.Value, height.Value);

        // The width and height are read big-endian from bytes 16 to 23 of the PNG header; this
        // check needs the first 24 bytes.
        if (bytes.Length > 24 && bytes[0] == 0x89 && bytes[1] == 0x50)
            {
            int pixelWidth = (bytes[16] << 24) | (bytes[17] << 16) | (bytes[18] << 8) | bytes[19];
            int pixelHeight = (bytes[20] << 24) | (bytes[21] << 16) | (bytes[22] << 8) | bytes[23];

            // A header value with the top bit set is negative as an int and is rejected here.
            if (pixelWidth > 0 && pixelHeight > 0)
                return (width ?? pixelWidth, height ?? pixelHeight);
            }

        return (width ?? 300d, height ?? 200d);
        }

    /// <summary>A positive size attribute value, with or without a <c>px</c> suffix, or <see langword="null"/>.</summary>
    private static double? ParseDimension(string? value)
        => double.TryParse(value?.TrimEnd('p', 'x'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double size) && size > 0
            ? size
            : null;

    /// <summary>Folds line breaks and tabs to spaces and collapses space runs; whitespace-only text becomes empty.</summary>
    private static string Collapse(string text)
        {
        string collapsed = text.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');

        // Pairs are replaced until none remain, so a run of any length ends as one space.
        while (collapsed.Contains("  ", StringComparison.Ordinal))
            collapsed = collapsed.Replace("  ", " ");

        // Text that is not blank is returned untrimmed, so a single space at the edge of a run
        // survives.
        return collapsed.Trim().Length == 0 ? string.Empty : collapsed;
        }
    }
