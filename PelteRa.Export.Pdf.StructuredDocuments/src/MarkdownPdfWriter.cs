/*
 * Turns markdown text into PDF bytes in two passes. ParseBlocks splits the normalized lines into a
 * flat list of typed blocks: heading, list item, fenced code, table or paragraph. BuildDocument
 * then walks that list and adds one MigraDoc paragraph or table per block to a single A4 section.
 * Text inside headings, list items, paragraphs and table cells goes through AddInline, which turns
 * ParseInline's runs into bold, italic or monospace text. ToBytes sets the process-wide font
 * resolver before rendering, and Save simply writes ToBytes' result to a file.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Fonts;

namespace PelteRa.Export.Pdf.StructuredDocuments;

/// <summary>
/// Converts a markdown document into a styled PDF using the PelteRa house-document pipeline.
/// </summary>
/// <remarks>
/// <para>
/// This is a <b>compact, in-repo subset</b> of markdown (headings, paragraphs, ordered/unordered lists,
/// GitHub tables, fenced code blocks, inline <c>**bold**</c>/<c>*italic*</c>/<c>`code`</c>). Heavy PDF concerns
/// (fonts, pagination, headers/footers, table styling) are delegated to MigraDoc and
/// <see cref="PelteRaHouseStyle"/>; this class owns only semantics — what markdown means.
/// </para>
/// </remarks>
public static class MarkdownPdfWriter
{
    /// <summary>Renders <paramref name="markdown"/> to PDF bytes.</summary>
    public static byte[] ToBytes(string markdown)
    {
        // Null input is treated as empty, which produces a document with an empty body and the
        // title "Document".
        var document = BuildDocument(markdown ?? string.Empty);
        // This is a static setting shared by every renderer in the process, and it must be
        // assigned before RenderDocument resolves fonts.
        GlobalFontSettings.FontResolver = ExportFontResolver.Instance;
        // The true argument asks MigraDoc for Unicode text encoding in the output.
        var renderer = new PdfDocumentRenderer(true) { Document = document };
        renderer.RenderDocument();
        renderer.PdfDocument.Info.Creator = "PelteRa"; // deterministic, machine-neutral metadata
        using var ms = new MemoryStream();
        // The false argument leaves the stream open, and the bytes are copied out with ToArray
        // before the using block disposes it.
        renderer.PdfDocument.Save(ms, false);
        return ms.ToArray();
    }

    /// <summary>Renders <paramref name="markdown"/> to a PDF file.</summary>
    public static void Save(string path, string markdown)
    {
        File.WriteAllBytes(path, ToBytes(markdown));
    }

    private static Document BuildDocument(string markdown)
    {
        var document = new Document();
        PelteRaHouseStyle.ApplyStyles(document, PelteRaHouseStyle.DEFAULT_REPORT_BODY_SIZE);

        // The blocks are materialized once because the list is scanned for the title and then
        // walked again.
        var blocks = ParseBlocks(markdown).ToList();
        // Only a level-1 heading counts, and its raw text is used with any inline markers kept.
        // For example, "## Intro" followed by "# **Plan**" gives the title "**Plan**".
        var title = blocks.FirstOrDefault(b => b.Kind == BlockKind.Heading && b.HeadingLevel == 1)?.Text ?? "Document";
        document.Info.Title = title;

        var section = document.AddSection();
        PelteRaHouseStyle.SetupPage(section, EPdfPageSize.A4, false, true);
        // The stamp uses the local clock, so rendering the same markdown in a different minute
        // changes the output.
        PelteRaHouseStyle.AddRunningMatter(section, new PdfRunningModel(title, null,
            "Generated " + DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), null, null));

        // This width is computed with the same page size and flag passed to SetupPage, so table
        // columns add up to it.
        double printable = PelteRaHouseStyle.PrintableWidth(EPdfPageSize.A4, false);

        foreach (var block in blocks)
        {
            switch (block.Kind)
            {
                case BlockKind.Heading:
                    Paragraph heading = section.AddParagraph();
                    // Heading levels 3 to 6 all share the third heading style.
                    heading.Style = block.HeadingLevel switch { 1 => PelteRaHouseStyle.STYLE_HEADING_1, 2 => PelteRaHouseStyle.STYLE_HEADING_2, _ => PelteRaHouseStyle.STYLE_HEADING_3 };
                    AddInline(heading, block.Text);
                    break;

                case BlockKind.ListItem:
                    Paragraph item = section.AddParagraph();
                    // The negative first-line indent creates a hanging indent. The marker starts
                    // 12 pt left of the 24 pt indent, and wrapped lines align at 24 pt.
                    item.Format.LeftIndent = Unit.FromPoint(24);
                    item.Format.FirstLineIndent = Unit.FromPoint(-12);
                    item.Format.SpaceAfter = Unit.FromPoint(2);
                    // The number shown is the one counted by ParseBlocks, not the one in the
                    // source. For example, "5. a" then "9. b" renders as 1. and 2.
                    item.AddText((block.Ordered ? $"{block.Number}.  " : "•  "));
                    AddInline(item, block.Text);
                    break;

                case BlockKind.Code:
                    Paragraph code = section.AddParagraph();
                    code.Format.Font.Name = "Consolas";
                    code.Format.Font.Size = Unit.FromPoint(9);
                    code.Format.LeftIndent = Unit.FromPoint(8);
                    code.Format.Shading.Color = PelteRaHouseStyle.ZebraFillColor;
                    code.Format.SpaceAfter = Unit.FromPoint(6);
                    // Lines are joined with line breaks inside one paragraph so the shading forms
                    // a single block. Code text is added as-is, without inline parsing, so
                    // asterisks stay literal.
                    var lines = block.Text.Split('\n');
                    for (int i = 0; i < lines.Length; i++)
                    {
                        code.AddText(lines[i]);
                        if (i < lines.Length - 1)
                            code.AddLineBreak();
                    }

                    break;

                case BlockKind.Table:
                    AddTable(section, block.TableRows, printable);
                    break;

                default:
                    Paragraph body = section.AddParagraph();
                    body.Format.SpaceAfter = Unit.FromPoint(6);
                    AddInline(body, block.Text);
                    break;
            }
        }

        return document;
    }

    private static void AddTable(Section section, List<List<string>> rows, double printableWidth)
    {
        if (rows.Count == 0)
            return;

        // The widest row sets the column count, and shorter rows are padded with empty cells
        // further down. For example, a 3-cell header with a 2-cell body row leaves that row's
        // third cell blank.
        int columns = rows.Max(r => r.Count);
        Table table = section.AddTable();
        PelteRaHouseStyle.StyleTable(table);
        table.Format.SpaceAfter = Unit.FromPoint(8);
        // The width is split evenly, so 450 pt over 3 columns gives 150 pt each.
        for (int c = 0; c < columns; c++)
            table.AddColumn(Unit.FromPoint(printableWidth / columns));

        for (int r = 0; r < rows.Count; r++)
        {
            var row = table.AddRow();
            row.VerticalAlignment = VerticalAlignment.Top;
            // Row 0 is the markdown header row, the one that sat above the separator.
            if (r == 0)
                PelteRaHouseStyle.StyleHeaderRow(row);
            for (int c = 0; c < columns; c++)
            {
                var paragraph = row.Cells[c].AddParagraph();
                paragraph.Format.SpaceAfter = Unit.Zero;
                if (r == 0)
                    paragraph.Style = PelteRaHouseStyle.STYLE_TABLE_HEADER;
                // Cell text still goes through inline parsing, so **x** in a cell renders bold.
                AddInline(paragraph, c < rows[r].Count ? rows[r][c] : string.Empty);
            }
        }
    }

    /// <summary>
    /// At each position the alternatives are tried in order: **bold**, `code`, a single-asterisk
    /// italic not touching another asterisk, and an underscore italic that is not inside a word, so
    /// snake_case_name stays literal. Lazy quantifiers stop at the first closing marker, and
    /// markers nested inside a match are emitted as literal text.
    /// </summary>
    private static readonly Regex InlineRegex = new(
        @"(\*\*(?<b>.+?)\*\*)|(`(?<c>.+?)`)|((?<!\*)\*(?<i>[^*]+?)\*(?!\*))|((?<!\w)_(?<u>[^_]+?)_(?!\w))",
        RegexOptions.Compiled);

    private static IEnumerable<(string Text, bool Bold, bool Italic, bool Mono)> ParseInline(string text)
    {
        int pos = 0;
        foreach (Match m in InlineRegex.Matches(text))
        {
            // Text between two matches becomes a plain run.
            if (m.Index > pos)
                yield return (text[pos..m.Index], false, false, false);
            if (m.Groups["b"].Success)
                yield return (m.Groups["b"].Value, true, false, false);
            else if (m.Groups["c"].Success)
                yield return (m.Groups["c"].Value, false, false, true);
            else if (m.Groups["i"].Success)
                yield return (m.Groups["i"].Value, false, true, false);
            else if (m.Groups["u"].Success)
                yield return (m.Groups["u"].Value, false, true, false); // _x_ renders as italic
            // Unmatched markers, such as a lone "*", end up inside the plain runs.
            pos = m.Index + m.Length;
        }

        if (pos < text.Length)
            yield return (text[pos..], false, false, false);
        // Empty text would otherwise yield no runs at all. This happens, for example, with the
        // padded empty cells from AddTable.
        if (text.Length == 0)
            yield return (" ", false, false, false); // keep the paragraph non-empty
    }

    private static void AddInline(Paragraph p, string text)
    {
        foreach (var run in ParseInline(text))
        {
            // Each run becomes its own FormattedText. Flags only switch formatting on, so the
            // paragraph's style supplies everything else.
            var ft = p.AddFormattedText(run.Text);
            if (run.Bold) ft.Bold = true;
            if (run.Italic) ft.Italic = true;
            if (run.Mono) ft.Font.Name = "Consolas";
        }
    }

    private enum BlockKind { Paragraph, Heading, ListItem, Code, Table }

    /// <summary>
    /// Which fields matter depends on Kind: HeadingLevel for headings, Ordered and Number for list
    /// items, TableRows for tables, and Text for the rest.
    /// </summary>
    private sealed class Block
    {
        public BlockKind Kind;
        public int HeadingLevel;
        public bool Ordered;
        public string Text = string.Empty;
        public int Number = 1;
        public List<List<string>> TableRows = new();
    }

    private static IEnumerable<Block> ParseBlocks(string markdown)
    {
        // CRLF is normalized first so that lines split on '\n' carry no trailing '\r'.
        var lines = markdown.Replace("\r\n", "\n").Split('\n');
        var blocks = new List<Block>();
        int i = 0;
        // This counter drives ordered-list numbering. Blank lines and paragraphs reset it, so a
        // blank line between "1. a" and "2. b" restarts numbering at 1.
        int nextItemNumber = 0;

        while (i < lines.Length)
        {
            string line = lines[i];
            string tline = line.Trim();

            if (tline.Length == 0)
            {
                nextItemNumber = 0;
                i++;
                continue;
            }

            // Fenced code block.
            if (tline.StartsWith("```", StringComparison.Ordinal))
            {
                // Any info text after the opening fence, such as ```csharp, is ignored. Inner
                // lines are kept untrimmed, so indentation survives.
                var code = new List<string>();
                i++;
                while (i < lines.Length && !lines[i].Trim().StartsWith("```", StringComparison.Ordinal))
                    code.Add(lines[i++]);
                // An unclosed fence turns the rest of the document into code.
                if (i < lines.Length) i++; // consume closing fence
                blocks.Add(new Block { Kind = BlockKind.Code, Text = string.Join("\n", code) });
                continue;
            }

            // Heading.
            var h = Regex.Match(tline, @"^(#{1,6})\s+(.*)$");
            if (h.Success)
            {
                blocks.Add(new Block { Kind = BlockKind.Heading, HeadingLevel = h.Groups[1].Value.Length, Text = h.Groups[2].Value.Trim() });
                i++;
                continue;
            }

            // Table: header row followed by a |---|---| separator, then body rows.
            if (IsTableRow(tline) && i + 1 < lines.Length && IsTableSeparator(lines[i + 1].Trim()))
            {
                var table = new Block { Kind = BlockKind.Table };
                table.TableRows.Add(SplitRow(tline));
                i += 2;
                // Body rows end at the first line that is not a table row, and a blank line also
                // ends them.
                while (i < lines.Length && IsTableRow(lines[i].Trim()))
                    table.TableRows.Add(SplitRow(lines[i++].Trim()));
                blocks.Add(table);
                continue;
            }

            // List item (unordered or ordered).
            var li = Regex.Match(tline, @"^([-*+]|\d+[.)])\s+(.*)$");
            if (li.Success)
            {
                bool ordered = char.IsDigit(li.Groups[1].Value[0]);
                // Unordered items leave the counter alone, so "1. a", "- b", "2. c" still numbers
                // c as 2.
                blocks.Add(new Block { Kind = BlockKind.ListItem, Ordered = ordered, Number = ordered ? ++nextItemNumber : 1, Text = li.Groups[2].Value.Trim() });
                i++;
                continue;
            }

            // Paragraph: accumulate consecutive lines until a blank line or a new block.
            nextItemNumber = 0;
            var parts = new List<string> { tline };
            i++;
            while (i < lines.Length)
            {
                string next = lines[i].Trim();
                // This check mirrors the block tests above, so a paragraph stops wherever a
                // heading, fence, list or table line would begin.
                if (next.Length == 0 || IsBlockStart(next))
                    break;
                parts.Add(next);
                i++;
            }
            // Lines are joined with spaces, so soft line breaks inside a paragraph become spaces.
            blocks.Add(new Block { Kind = BlockKind.Paragraph, Text = string.Join(" ", parts) });
        }

        return blocks;
    }

    private static bool IsBlockStart(string t) =>
        t.StartsWith("#", StringComparison.Ordinal) || t.StartsWith("```", StringComparison.Ordinal) ||
        Regex.IsMatch(t, @"^([-*+]|\d+[.)])\s+") || IsTableRow(t);

    /// <summary>
    /// The Length &gt; 1 test rejects a lone "|", which both starts and ends with a pipe.
    /// </summary>
    private static bool IsTableRow(string t) => t.StartsWith("|", StringComparison.Ordinal) && t.EndsWith("|", StringComparison.Ordinal) && t.Length > 1;

    /// <summary>
    /// Between its outer pipes a separator holds only pipes, dashes, colons and whitespace, for
    /// example "|:--|--:|".
    /// </summary>
    private static bool IsTableSeparator(string t) => IsTableRow(t) && Regex.IsMatch(t, @"^\|[\s:|-]+\|$");

    private static List<string> SplitRow(string row)
    {
        // Outer pipes are trimmed before splitting, so "| a | b |" gives the cells "a" and "b"
        // after trimming.
        var cells = row.Trim('|').Split('|');
        return cells.Select(c => c.Replace(@"\|", "|").Trim()).ToList();
    }
}
