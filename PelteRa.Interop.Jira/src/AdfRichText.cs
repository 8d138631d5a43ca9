/*
 * Converts rich text between the RichText model and ADF JSON in both directions, and also renders
 * either side as plain text. Writing walks the model's blocks recursively through AppendBlock and
 * AppendFlow, which carry the inherited bold, italic and underline in Style along with the active
 * link target, and builds nodes through Document, Paragraph and Text. Reading walks the JSON
 * content arrays through ReadBlock, ReadParagraph, ReadInline and ReadTable, using TypeOf and
 * ChildrenOf so that missing keys are tolerated. Both directions pass one bool by ref that the
 * recursion only ever sets to true, and each public entry point copies it into its out parameter
 * at the end. Plain text comes from CollectBlockText or CollectAdfText, which share the same
 * list-marker and table-row layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Utilities.DotNet.Collections;
using PelteRa.Models.Common.RichText;

namespace PelteRa.Interop.Jira;

/// <summary>
/// Translates between <see cref="RichTextSection"/> and Atlassian Document Format (ADF) — the
/// structured JSON rich-text format Jira returns for rich-text fields. The section side reuses the
/// writer-neutral <c>RichText</c> model, so a Jira field is just another source/destination of that model.
///
/// Constructs without a counterpart on the other side set the lossy flag instead of silently vanishing.
/// </summary>
public static class AdfRichText
{
    // -- model → ADF ----------------------------------------------------------

    /// <summary>Encodes a rich-text model as an ADF document; <paramref name="lossy"/> reports
    /// whether anything without an ADF counterpart had to be approximated or dropped.</summary>
    public static JsonObject ToAdf(RichTextSection section, out bool lossy)
    {
        // Every block, including the blocks of nested sections, appends into this single top-level
        // array.
        var content = new JsonArray();
        // The flag accumulates in a local passed by ref through the recursion, and the out
        // parameter is written once at the end.
        var anyLossy = false;
        // A null section gives the same result as an empty one: a document holding a single empty
        // paragraph, with lossy false.
        if (section is not null)
        {
            // Blocks start from Style.None, so runs get marks only from their own settings or from
            // enclosing spans and hyperlinks.
            foreach (var block in section.Blocks)
                AppendBlock(content, block, Style.None, ref anyLossy);
        }

        // This is also reached when every block produced nothing, for example a section that holds
        // only lists with no items.
        if (content.Count == 0)
            content.Add(Paragraph([])); // ADF requires at least one block child

        lossy = anyLossy;
        return Document(content);
    }

    /// <summary>Encodes plain text as an ADF document — one paragraph per line (a valid minimal
    /// ADF body for a create payload).</summary>
    public static JsonObject ToAdf(string plainText)
    {
        var content = new JsonArray();
        // Line endings are normalized first, so "a\r\n\r\nb" yields three paragraphs: "a", an
        // empty one, and "b". An empty string yields one empty paragraph. A lone "\r" is not split
        // and stays in the text.
        foreach (var line in plainText.Replace("\r\n", "\n").Split('\n'))
        {
            var inline = new JsonArray();
            // An empty line gets a paragraph with an empty content array rather than a text node
            // with empty text.
            if (line.Length > 0)
                inline.Add(Text(line, Style.None));
            content.Add(Paragraph(inline));
        }

        return Document(content);
    }

    /// <summary>
    /// The root node of every document these methods produce is typed "doc" and has version 1.
    /// </summary>
    private static JsonObject Document(JsonArray content) => new()
    {
        ["type"] = "doc",
        ["version"] = 1,
        ["content"] = content
    };

    private static JsonObject Paragraph(JsonArray inline) => new()
    {
        ["type"] = "paragraph",
        ["content"] = inline
    };

    /// <summary>
    /// Builds one text node. Marks appear in the fixed order strong, em, underline, link, and the
    /// marks key is left out when none apply, so plain text carries only type and text.
    /// </summary>
    private static JsonObject Text(string text, Style style, string? href = null)
    {
        var node = new JsonObject { ["type"] = "text", ["text"] = text };
        var marks = new JsonArray();
        if (style.Bold)
            marks.Add(new JsonObject { ["type"] = "strong" });
        if (style.Italic)
            marks.Add(new JsonObject { ["type"] = "em" });
        if (style.Underline)
            marks.Add(new JsonObject { ["type"] = "underline" });
        if (href is not null)
        {
            marks.Add(new JsonObject
            {
                ["type"] = "link",
                ["attrs"] = new JsonObject { ["href"] = href }
            });
        }

        if (marks.Count > 0)
            node["marks"] = marks;
        return node;
    }

    /// <summary>Rendering defaults inherited from an enclosing structure.</summary>
    private readonly struct Style(bool bold, bool italic, bool underline)
    {
        public readonly bool Bold = bold;
        public readonly bool Italic = italic;
        public readonly bool Underline = underline;
        /// <summary>
        /// This is the starting style for every top-level block.
        /// </summary>
        public static readonly Style None = new(false, false, false);

        /// <summary>
        /// A null property on the model means inherit, so only values that are set override. For
        /// example, a bold enclosing span plus a run with Bold null and Italic true gives bold
        /// italic, while a run with Bold false turns bold off.
        /// </summary>
        public Style With(IRichTextFlowContentStyleDef def) => new(
            def.Bold ?? Bold, def.Italic ?? Italic, def.Underline ?? Underline);
    }

    /// <summary>
    /// Appends zero or more ADF nodes for one model block to parent, starting from the inherited
    /// style; lossy is only ever raised.
    /// </summary>
    private static void AppendBlock(JsonArray parent, IRichTextBlock block, Style style, ref bool lossy)
    {
        switch (block)
        {
            case RichTextParagraph paragraph:
            {
                var inline = new JsonArray();
                // Each paragraph starts with no link target; only hyperlinks inside it supply one.
                foreach (var flow in paragraph.Contents)
                    AppendFlow(inline, flow, style, null, ref lossy);
                parent.Add(Paragraph(inline));
                break;
            }
            case RichTextList list:
            {
                var items = new JsonArray();
                foreach (var item in list.Items)
                {
                    var itemContent = new JsonArray();
                    foreach (var child in item.Blocks)
                        AppendBlock(itemContent, child, style, ref lossy);
                    // An item with no blocks, or whose first block is a list or table, gets an
                    // empty paragraph inserted in front of its content.
                    if (itemContent.Count == 0 || TypeOf(itemContent[0]) != "paragraph")
                        itemContent.Insert(0, Paragraph([])); // listItem requires a leading paragraph
                    items.Add(new JsonObject { ["type"] = "listItem", ["content"] = itemContent });
                }

                // A list with no items adds no node to parent. Any list type other than Numbered
                // is written as a bullet list.
                if (items.Count > 0)
                {
                    parent.Add(new JsonObject
                    {
                        ["type"] = list.ListType == ERichTextListType.Numbered ? "orderedList" : "bulletList",
                        ["content"] = items
                    });
                }

                break;
            }
            case RichTextTable table:
            {
                var rows = new JsonArray();
                foreach (var row in table.Rows)
                {
                    var cells = new JsonArray();
                    foreach (var cell in row.Cells)
                    {
                        var cellContent = new JsonArray();
                        foreach (var child in cell.Blocks)
                            AppendBlock(cellContent, child, style, ref lossy);
                        // An empty cell gets an empty paragraph so every cell has content.
                        if (cellContent.Count == 0)
                            cellContent.Add(Paragraph([]));

                        var attrs = new JsonObject();
                        // Span attributes are written only when greater than 1, so a plain 1x1
                        // cell has no attrs key; the uint spans are cast to int for the JSON
                        // number.
                        if (cell.ColumnSpan > 1)
                            attrs["colspan"] = (int)cell.ColumnSpan;
                        if (cell.RowSpan > 1)
                            attrs["rowspan"] = (int)cell.RowSpan;

                        // Every cell is written as tableCell and tableHeader is never produced, so
                        // header status comes back only as the bold runs that ReadTable applies.
                        var node = new JsonObject { ["type"] = "tableCell", ["content"] = cellContent };
                        if (attrs.Count > 0)
                            node["attrs"] = attrs;
                        cells.Add(node);
                    }

                    rows.Add(new JsonObject { ["type"] = "tableRow", ["content"] = cells });
                }

                // A table with no rows adds nothing. The table attrs are fixed to no number column
                // and the default layout.
                if (rows.Count > 0)
                {
                    parent.Add(new JsonObject
                    {
                        ["type"] = "table",
                        ["attrs"] = new JsonObject { ["isNumberColumnEnabled"] = false, ["layout"] = "default" },
                        ["content"] = rows
                    });
                }

                break;
            }
            // Nested sections have no ADF container, so their blocks are spliced into the parent
            // array at the same level.
            case RichTextSection section:
                foreach (var child in section.Blocks)
                    AppendBlock(parent, child, style, ref lossy);
                break;
            default:
            {
                lossy = true; // blocks without an ADF analogue are flattened to a text paragraph
                var lines = new List<string>();
                // The block's text is gathered with the plain-text renderer, and its lines are
                // joined by spaces into one paragraph that uses the inherited style and no link.
                // Block types that CollectBlockText has no case for collect no lines, which leaves
                // the paragraph empty.
                CollectBlockText(block, lines, string.Empty);
                var text = string.Join(" ", lines);
                var inline = new JsonArray();
                if (text.Length > 0)
                    inline.Add(Text(text, style));
                parent.Add(Paragraph(inline));
                break;
            }
        }
    }

    /// <summary>
    /// Appends inline nodes for one flow item. href is the target of the nearest enclosing web
    /// hyperlink and becomes a link mark on every text node beneath it.
    /// </summary>
    private static void AppendFlow(JsonArray inline, IRichTextFlowContent flow, Style style, string? href, ref bool lossy)
    {
        switch (flow)
        {
            case RichTextRun run:
                // An empty run produces no node.
                if (run.Text.Length > 0)
                    inline.Add(Text(run.Text, style.With(run), href));
                break;
            case RichTextLineBreak:
                // Line breaks become hardBreak nodes, which carry no marks.
                inline.Add(new JsonObject { ["type"] = "hardBreak" });
                break;
            case RichTextHyperlink hyperlink:
                if (IsWebTarget(hyperlink.Target))
                {
                    foreach (var child in hyperlink.Contents)
                        AppendFlow(inline, child, style.With(hyperlink), hyperlink.Target, ref lossy);
                }
                else
                {
                    lossy = true; // ADF links are URLs; other targets fall back to plain inline
                    // Children keep the outer href, so a non-web link inside a web link still
                    // renders with the outer link.
                    foreach (var child in hyperlink.Contents)
                        AppendFlow(inline, child, style.With(hyperlink), href, ref lossy);
                }

                break;
            // Spans contribute style only and produce no node of their own.
            case RichTextSpan span:
                foreach (var child in span.Contents)
                    AppendFlow(inline, child, style.With(span), href, ref lossy);
                break;
            default:
                // Any other flow type is dropped entirely.
                lossy = true;
                break;
        }
    }

    private static bool IsWebTarget(string target) =>
        target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
        target.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
        target.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase);

    // Formatting-agnostic per-block text for the plain-text renderer.
    private static void CollectBlockText(IRichTextBlock block, List<string> lines, string prefix)
    {
        // Appends one line per paragraph and one per table row to lines, each starting with
        // prefix; block types without a case add nothing.
        switch (block)
        {
            case RichTextParagraph paragraph:
                // Line breaks become "\n" in CollectFlowText, so one entry in lines can hold
                // several physical lines.
                lines.Add(prefix + string.Concat(paragraph.Contents.Select(CollectFlowText)));
                break;
            case RichTextList list:
            {
                var number = 1;
                foreach (var item in list.Items)
                {
                    // Numbering restarts at 1 for each list and counts items, not blocks. Later
                    // blocks in the same item are indented by spaces the width of the marker, so
                    // "1. " becomes three spaces. Nested prefixes stack, so the items of a list
                    // that opens a bullet item read "• 1. text", "• 2. text".
                    var marker = list.ListType == ERichTextListType.Numbered ? $"{number++}. " : "• ";
                    var first = true;
                    foreach (var child in item.Blocks)
                    {
                        CollectBlockText(child, lines, prefix + (first ? marker : new string(' ', marker.Length)));
                        first = false;
                    }
                }

                break;
            }
            case RichTextTable table:
                // Each row becomes one line. Cell blocks are rendered without a prefix, joined by
                // spaces inside a cell and by " | " between cells, as in "a | b c".
                foreach (var row in table.Rows)
                {
                    var cells = new List<string>();
                    foreach (var cell in row.Cells)
                    {
                        var cellLines = new List<string>();
                        foreach (var child in cell.Blocks)
                            CollectBlockText(child, cellLines, string.Empty);
                        cells.Add(string.Join(" ", cellLines));
                    }

                    lines.Add(prefix + string.Join(" | ", cells));
                }

                break;
            case RichTextSection section:
                foreach (var child in section.Blocks)
                    CollectBlockText(child, lines, prefix);
                break;
        }
    }

    /// <summary>
    /// A hyperlink contributes only its visible text and not its target; unknown flow types give
    /// "".
    /// </summary>
    private static string CollectFlowText(IRichTextFlowContent flow) => flow switch
    {
        RichTextRun run => run.Text,
        RichTextLineBreak => "\n",
        RichTextSpan span => string.Concat(span.Contents.Select(CollectFlowText)),
        RichTextHyperlink hyperlink => string.Concat(hyperlink.Contents.Select(CollectFlowText)),
        _ => string.Empty
    };

    // -- ADF → model ----------------------------------------------------------

    /// <summary>Decodes an ADF document into the rich-text model; <paramref name="lossy"/> reports
    /// whether any construct the model cannot carry (headings, rules, expands, panels, unsupported
    /// marks, …) had to be approximated or dropped.</summary>
    public static RichTextSection ToSection(JsonNode adf, out bool lossy)
    {
        var section = new RichTextSection();
        var anyLossy = false;
        // Only the root's content array is read, so a root that is not an object, or that has no
        // content, yields one empty paragraph.
        foreach (var child in ChildrenOf(adf))
        {
            // One ADF block can map to zero, one or several model blocks, so the results are
            // appended one by one.
            foreach (var block in ReadBlock(child, ref anyLossy))
                section.Blocks.Add(block);
        }

        if (section.Blocks.Count == 0)
            section.Blocks.Add(new RichTextParagraph());

        lossy = anyLossy;
        return section;
    }

    /// <summary>Plain-text decoding of an ADF document — paragraph/heading text joined with line
    /// breaks (marks stripped, structure flattened).</summary>
    public static string ToPlainText(JsonNode adf)
    {
        var lines = new List<string>();
        foreach (var child in ChildrenOf(adf))
            CollectAdfText(child, lines, string.Empty);
        // Lines are joined with "\n" and no trailing newline; a root with no content yields "".
        return string.Join("\n", lines);
    }

    /// <summary>Plain-text rendering of the model (mirrors the ADF direction).</summary>
    public static string ToPlainText(RichTextSection section)
    {
        var lines = new List<string>();
        // A null section renders as "".
        if (section is not null)
        {
            foreach (var block in section.Blocks)
                CollectBlockText(block, lines, string.Empty);
        }

        return string.Join("\n", lines);
    }

    /// <summary>
    /// A node that is not an object, or has no content array, yields no children, so callers can
    /// walk partial JSON without null checks.
    /// </summary>
    private static IEnumerable<JsonNode> ChildrenOf(JsonNode? node) =>
        node is JsonObject o && o["content"] is JsonArray children ? children : [];

    /// <summary>
    /// Non-object nodes and objects with no type map to "", which every switch sends to its default
    /// branch.
    /// </summary>
    private static string TypeOf(JsonNode node) =>
        node is JsonObject o ? o["type"]?.GetValue<string>() ?? string.Empty : string.Empty;

    /// <summary>
    /// Returns a list because one node may yield nothing (a list with no items), one block, or
    /// several paragraphs (an unknown container).
    /// </summary>
    private static List<IRichTextBlock> ReadBlock(JsonNode node, ref bool lossy)
    {
        var result = new List<IRichTextBlock>();
        switch (TypeOf(node))
        {
            case "paragraph":
                result.Add(ReadParagraph(node, bold: false, ref lossy));
                break;
            case "heading":
                lossy = true; // heading metadata (level) is not modeled
                // A heading becomes a paragraph whose runs are all forced bold.
                result.Add(ReadParagraph(node, bold: true, ref lossy));
                break;
            case "bulletList":
            case "orderedList":
            {
                var list = new RichTextList { ListType = TypeOf(node) == "orderedList" ? ERichTextListType.Numbered : ERichTextListType.Bullet };
                // Each item's children are read recursively, so lists and tables nested inside
                // items are kept.
                foreach (var item in ChildrenOf(node))
                {
                    var richItem = new RichTextListItem();
                    foreach (var child in ChildrenOf(item))
                    {
                        foreach (var block in ReadBlock(child, ref lossy))
                            richItem.Blocks.Add(block);
                    }

                    // An item with no readable blocks still gets an empty paragraph; a list with
                    // no items is dropped.
                    if (richItem.Blocks.Count == 0)
                        richItem.Blocks.Add(new RichTextParagraph());
                    list.Items.Add(richItem);
                }

                if (list.Items.Count > 0)
                    result.Add(list);
                break;
            }
            case "table":
                result.Add(ReadTable(node, ref lossy));
                break;
            default:
                // rule / panel / expand / nestedExpand / unknown containers: keep their text,
                // drop the container semantics; signal the loss.
                lossy = true;
                var lines = new List<string>();
                // CollectAdfText recurses into unknown children, and each non-empty line becomes a
                // paragraph with one unformatted run. A panel with two paragraphs therefore yields
                // two paragraphs, while a rule, which has no content, yields none. Hard breaks
                // stay as "\n" characters inside the run rather than becoming line-break items.
                CollectAdfText(node, lines, string.Empty);
                foreach (var line in lines.Where(l => l.Length > 0))
                {
                    var paragraph = new RichTextParagraph();
                    paragraph.Contents.Add(new RichTextRun(line));
                    result.Add(paragraph);
                }

                break;
        }

        return result;
    }

    private static RichTextParagraph ReadParagraph(JsonNode node, bool bold, ref bool lossy)
    {
        var paragraph = new RichTextParagraph();
        foreach (var inline in ChildrenOf(node))
            ReadInline(inline, paragraph, bold, ref lossy);
        return paragraph;
    }

    private static void ReadInline(JsonNode inline, RichTextParagraph paragraph, bool forceBold, ref bool lossy)
    {
        switch (TypeOf(inline))
        {
            case "text":
            {
                var text = (inline as JsonObject)?["text"]?.GetValue<string>() ?? string.Empty;
                // A text node with missing or empty text adds nothing.
                if (text.Length == 0)
                    break;

                // Bold starts from forceBold, so heading text stays bold even without a strong
                // mark.
                var bold = forceBold;
                var italic = false;
                var underline = false;
                string? href = null;
                // A missing marks array is treated as empty.
                foreach (var mark in (inline as JsonObject)?["marks"] as JsonArray ?? [])
                {
                    switch (TypeOf(mark))
                    {
                        case "strong":
                            bold = true;
                            break;
                        case "em":
                            italic = true;
                            break;
                        case "underline":
                            underline = true;
                            break;
                        case "link":
                            // A link mark with no href leaves href null, and the run is then added
                            // without a link.
                            href = (mark as JsonObject)?["attrs"]?["href"]?.GetValue<string>();
                            break;
                        // These marks are dropped with the flag raised; mark types not listed here
                        // are skipped without touching it.
                        case "strike":
                        case "subsup":
                        case "textColor":
                        case "code":
                            lossy = true;
                            break;
                    }
                }

                // Unset styles are stored as null rather than false, so the run inherits from its
                // container instead of overriding it.
                var run = new RichTextRun(text)
                {
                    Bold = bold ? true : null,
                    Italic = italic ? true : null,
                    Underline = underline ? true : null
                };
                if (href is not null)
                {
                    // Each linked text node becomes its own one-run hyperlink; neighbouring nodes
                    // with the same href are not merged.
                    var hyperlink = new RichTextHyperlink(href);
                    hyperlink.Contents.Add(run);
                    paragraph.Contents.Add(hyperlink);
                }
                else
                {
                    paragraph.Contents.Add(run);
                }

                break;
            }
            case "hardBreak":
                paragraph.Contents.Add(new RichTextLineBreak());
                break;
            case "mention":
                // A mention becomes plain text taken from attrs.text, or "@" when that is missing.
                paragraph.Contents.Add(new RichTextRun((inline as JsonObject)?["attrs"]?["text"]?.GetValue<string>() ?? "@"));
                break;
            case "emoji":
                // An emoji uses attrs.text first, then attrs.shortName, then "".
                paragraph.Contents.Add(new RichTextRun(
                    (inline as JsonObject)?["attrs"]?["text"]?.GetValue<string>()
                    ?? (inline as JsonObject)?["attrs"]?["shortName"]?.GetValue<string>()
                    ?? string.Empty));
                break;
            case "inlineCard":
            {
                // An inline card becomes a hyperlink whose visible text is its url; a card without
                // a url adds nothing and leaves the flag as it was.
                var url = (inline as JsonObject)?["attrs"]?["url"]?.GetValue<string>();
                if (url is not null)
                {
                    var hyperlink = new RichTextHyperlink(url);
                    hyperlink.Contents.Add(new RichTextRun(url));
                    paragraph.Contents.Add(hyperlink);
                }

                break;
            }
            default:
                lossy = true; // status, mediaInline and other inlines have no model equivalent — drop, signal
                break;
        }
    }

    private static RichTextTable ReadTable(JsonNode node, ref bool lossy)
    {
        var table = new RichTextTable();
        // The column count is set by the widest row, measured by summing the colspans in that row:
        // cells with colspan 2 and 1 need 3 columns. Row spans are not counted.
        var maxColumns = 0;
        foreach (var row in ChildrenOf(node))
        {
            var richRow = new RichTextTableRow();
            var logical = 0;
            foreach (var cell in ChildrenOf(row))
            {
                var richCell = new RichTextTableCell();
                var attrs = (cell as JsonObject)?["attrs"] as JsonObject;
                // Missing spans default to 1, and values below 1 are clamped to 1 before the cast
                // to uint.
                var colspan = attrs?["colspan"]?.GetValue<int>() ?? 1;
                var rowspan = attrs?["rowspan"]?.GetValue<int>() ?? 1;
                richCell.ColumnSpan = (uint)Math.Max(1, colspan);
                richCell.RowSpan = (uint)Math.Max(1, rowspan);

                var isHeader = TypeOf(cell) == "tableHeader";
                foreach (var child in ChildrenOf(cell))
                {
                    foreach (var block in ReadBlock(child, ref lossy))
                    {
                        // Header cells have no model counterpart, so the runs directly inside
                        // their paragraphs are made bold; runs nested in hyperlinks or spans are
                        // left as read.
                        if (isHeader && block is RichTextParagraph headerParagraph)
                        {
                            foreach (var flow in headerParagraph.Contents)
                            {
                                if (flow is RichTextRun run)
                                    run.Bold = true;
                            }
                        }

                        richCell.Blocks.Add(block);
                    }
                }

                // An empty cell gets an empty paragraph, matching the writing side.
                if (richCell.Blocks.Count == 0)
                    richCell.Blocks.Add(new RichTextParagraph());
                richRow.Cells.Add(richCell);
                logical += colspan;
            }

            maxColumns = Math.Max(maxColumns, logical);
            table.Rows.Add(richRow);
        }

        // Columns are added after all rows have been read so that their count reflects the widest
        // row.
        for (var i = 0; i < maxColumns; i++)
            table.Columns.Add(new RichTextTableColumn());
        return table;
    }

    /// <summary>
    /// Appends plain-text lines for one ADF node, using the same markers and " | " table layout as
    /// CollectBlockText; unknown nodes recurse into their children, so text inside panels or
    /// expands is kept.
    /// </summary>
    private static void CollectAdfText(JsonNode node, List<string> lines, string prefix)
    {
        switch (TypeOf(node))
        {
            case "paragraph":
            case "heading":
            // A code block's text is emitted as a single line.
            case "codeBlock":
                lines.Add(prefix + InlineText(node));
                break;
            case "bulletList":
            case "orderedList":
            {
                var number = 1;
                foreach (var item in ChildrenOf(node))
                {
                    var marker = TypeOf(node) == "orderedList" ? $"{number++}. " : "• ";
                    var first = true;
                    foreach (var child in ChildrenOf(item))
                    {
                        CollectAdfText(child, lines, prefix + (first ? marker : new string(' ', marker.Length)));
                        first = false;
                    }
                }

                break;
            }
            case "table":
                foreach (var row in ChildrenOf(node))
                {
                    var cells = new List<string>();
                    foreach (var cell in ChildrenOf(row))
                    {
                        var cellLines = new List<string>();
                        foreach (var child in ChildrenOf(cell))
                            CollectAdfText(child, cellLines, string.Empty);
                        cells.Add(string.Join(" ", cellLines));
                    }

                    lines.Add(prefix + string.Join(" | ", cells));
                }

                break;
            default:
                foreach (var child in ChildrenOf(node))
                    CollectAdfText(child, lines, prefix);
                break;
        }
    }

    /// <summary>
    /// Concatenates only text, hardBreak, mention and inlineCard children; emoji and other inlines
    /// add nothing. A mention without attrs.text also adds nothing here, unlike the "@" used by
    /// ReadInline.
    /// </summary>
    private static string InlineText(JsonNode node)
    {
        var buffer = new StringBuilder();
        foreach (var inline in ChildrenOf(node))
        {
            switch (TypeOf(inline))
            {
                case "text":
                    buffer.Append((inline as JsonObject)?["text"]?.GetValue<string>());
                    break;
                case "hardBreak":
                    buffer.Append('\n');
                    break;
                case "mention":
                    buffer.Append((inline as JsonObject)?["attrs"]?["text"]?.GetValue<string>());
                    break;
                case "inlineCard":
                    buffer.Append((inline as JsonObject)?["attrs"]?["url"]?.GetValue<string>());
                    break;
            }
        }

        return buffer.ToString();
    }
}
