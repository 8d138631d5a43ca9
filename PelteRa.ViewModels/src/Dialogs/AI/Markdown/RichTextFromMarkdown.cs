/*
 * Converts markdown text into a RichTextSection made only of paragraphs of styled runs. ToSection
 * parses the text into blocks, and AppendBlock turns each block into one or more paragraphs.
 * Headings become bold paragraphs, list items and code lines get a paragraph each, rules become a
 * dash line, and table rows become pipe-separated text. Runs maps inline bold or italic onto run
 * flags, and blocks of any other type are dropped.
 */
using System;
using System.Text;
using PelteRa.Models.Common.RichText;

namespace PelteRa.ViewModels.Dialogs.AI.Markdown;

public static class RichTextFromMarkdown
{
    // Markdown result -> already structured RichTextSection.

    public static RichTextSection ToSection(System.String markdown)
    {
        var section = new RichTextSection();

        foreach (var block in MarkdownParser.Parse(markdown))
        {
            AppendBlock(section, block);
        }

        // Markdown that yields no blocks still returns a section holding one empty paragraph.
        if (section.Blocks.Count == 0)
        {
            section.Blocks.Add(new RichTextParagraph());
        }

        return section;
    }

    // Convert one block into Section Blocks.

    private static void AppendBlock(RichTextSection section, MdBlock block)
    {
        switch (block)
        {
            case MdHeading heading:
                // Heading level is not carried over: every heading becomes a bold paragraph, and
                // italic runs inside it keep their italic flag.
                section.Blocks.Add(Paragraph(heading.Inlines, forceBold: true));
                break;

            case MdParagraph paragraph:
                section.Blocks.Add(Paragraph(paragraph.Inlines));
                break;

            case MdQuote quote:
                // Quotes lose their quoting and become ordinary paragraphs.
                section.Blocks.Add(Paragraph(quote.Inlines));
                break;

            case MdList list:
                // Numbering restarts at 1 for each list, so three ordered items get "1. ", "2. "
                // and "3. ", while unordered items get a bullet.
                Int32 number = 1;
                foreach (var item in list.Items)
                {
                    var paragraph = new RichTextParagraph();

                    // The prefix is its own unstyled run placed ahead of the item's runs, so an
                    // item with no inlines still gets a paragraph holding just the prefix.
                    paragraph.Contents.Add(new RichTextRun(list.Ordered ? $"{ number++ }. " : "• "));

                    foreach (var run in Runs(item.Inlines))
                    {
                        paragraph.Contents.Add(run);
                    }

                    section.Blocks.Add(paragraph);
                }

                break;

            case MdCode code:
                // Preformatted content is represented as plain paragraphs.

                var lines = (code.Text ?? System.String.Empty).Replace("\r\n", "\n").Split('\n');

                // Null code text becomes one empty paragraph. CRLF is normalised first so no
                // carriage return is left at line ends. A trailing newline adds an empty last
                // paragraph: "a\nb\n" gives three paragraphs.
                foreach (var line in lines)
                {
                    var paragraph = new RichTextParagraph();

                    paragraph.Contents.Add(new RichTextRun(line));

                    section.Blocks.Add(paragraph);
                }

                break;

            case MdRule:
                {
                    var paragraph = new RichTextParagraph();

                    paragraph.Contents.Add(new RichTextRun("————————"));

                    section.Blocks.Add(paragraph);
                }

                break;

            case MdTable table:
                {
                    // RichText has no table element.

                    AppendTableRow(section, Cells(table.Header));

                    // The header comes first, then the body rows, each as one text line with cell
                    // styling discarded.
                    foreach (var row in table.Rows)
                    {
                        AppendTableRow(section, Cells(row));
                    }
                }

                break;

            default:
                break;
        }
    }

    // Build one RichText paragraph from markdown inlines.

    private static RichTextParagraph Paragraph(System.Collections.Generic.IReadOnlyList<MdInline> inlines, System.Boolean forceBold = false)
    {
        var paragraph = new RichTextParagraph();

        foreach (var run in Runs(inlines))
        {
            if (forceBold)
            {
                run.Bold = true;
            }

            paragraph.Contents.Add(run);
        }

        // Every paragraph built here holds at least one run, even for a heading or paragraph with
        // no inlines.
        if (paragraph.Contents.Count == 0)
        {
            paragraph.Contents.Add(new RichTextRun(System.String.Empty));
        }

        return paragraph;
    }

    // Map inline bold + italic onto RichTextRun style flags.

    private static System.Collections.Generic.IEnumerable<RichTextRun> Runs(System.Collections.Generic.IReadOnlyList<MdInline> inlines)
    {
        foreach (var inline in inlines)
        {
            var run = new RichTextRun(inline.Text);

            // Inline kinds other than Bold and Italic yield a plain run with the inline's text.
            switch (inline.Kind)
            {
                case MdInlineKind.Bold:
                    run.Bold = true;
                    break;

                case MdInlineKind.Italic:
                    run.Italic = true;
                    break;
            }

            yield return run;
        }
    }

    // Flatten one markdown table row to its cell texts.

    private static System.Collections.Generic.List<System.String> Cells(MdTableRow row)
    {
        var cells = new System.Collections.Generic.List<System.String>();

        foreach (var cell in row.Cells)
        {
            var builder = new StringBuilder();

            foreach (var inline in cell.Inlines)
            {
                // Inline styling is dropped and only the texts are concatenated.
                builder.Append(inline.Text);
            }

            cells.Add(builder.ToString());
        }

        return cells;
    }

    // Append cells as one pipe-separated line (no table element downstream).

    private static void AppendTableRow(RichTextSection section, System.Collections.Generic.List<System.String> cells)
    {
        var paragraph = new RichTextParagraph();

        // Cells ["A", "B"] give "A   |   B", and a row with no cells gives a single empty run.
        paragraph.Contents.Add(new RichTextRun(System.String.Join("   |   ", cells)));

        section.Blocks.Add(paragraph);
    }
}
