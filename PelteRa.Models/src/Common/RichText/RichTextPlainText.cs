/*
 * Builds a plain-text copy of a rich text section, and separately tells whether the section holds
 * anything that plain text would lose. GetText walks the blocks recursively. It appends run text
 * and turns paragraph ends and line breaks into single newlines, then trims the result.
 * HasNonPlainContent walks the same tree and stops at the first list, table, image or hyperlink.
 * It also stops at the first run marked bold, italic or underline or carrying any font size
 * factor, and at the first span with style.
 */
using System.Text;

namespace PelteRa.Models.Common.RichText;

/// <summary>
/// Helpers for plain-text projections of rich text sections.
/// </summary>
public static class RichTextPlainText
{
  public static string GetText(RichTextSection section)
  {
    StringBuilder builder = new();
    AppendBlocks(builder, section);
    // Trim drops the newline left after the last paragraph, as well as whitespace at either end
    // that comes from run text.
    return builder.ToString().Trim();
  }

  public static bool HasNonPlainContent(RichTextSection section)
  {
    return HasNonPlainBlocks(section);
  }

  private static void AppendBlocks(StringBuilder builder, IRichTextBlockContainer container)
  {
    foreach (IRichTextBlock block in container.Blocks)
    {
      switch (block)
      {
        case RichTextParagraph paragraph:
          AppendContents(builder, paragraph);
          AppendSeparator(builder);
          break;

        case RichTextList list:
          foreach (RichTextListItem item in list.Items)
            AppendBlocks(builder, item);
          break;

        case RichTextTable table:
          foreach (RichTextTableRow row in table.Rows)
            foreach (RichTextTableCell cell in row.Cells)
              AppendBlocks(builder, cell);
          break;

        // Sections and other block containers not matched above are walked recursively; any other
        // block type adds no text.
        case IRichTextBlockContainer nestedContainer:
          AppendBlocks(builder, nestedContainer);
          break;
      }
    }
  }

  private static void AppendContents(StringBuilder builder, IRichTextFlowContainer container)
  {
    foreach (IRichTextFlowContent content in container.Contents)
    {
      switch (content)
      {
        case RichTextRun run:
          builder.Append(run.Text);
          break;

        case RichTextLineBreak:
          AppendSeparator(builder);
          break;

        case IRichTextFlowContainer nestedContainer:
          AppendContents(builder, nestedContainer);
          break;
      }
    }
  }

  private static void AppendSeparator(StringBuilder builder)
  {
    // A newline is added only after existing text that doesn't already end in one. A line break
    // just before a paragraph end therefore gives "a\n", not "a\n\n", and an empty first paragraph
    // adds nothing.
    if (builder.Length > 0 && builder[^1] != '\n')
      builder.Append('\n');
  }

  private static bool HasNonPlainBlocks(IRichTextBlockContainer container)
  {
    foreach (IRichTextBlock block in container.Blocks)
    {
      switch (block)
      {
        case RichTextParagraph paragraph:
          if (HasNonPlainContents(paragraph))
            return true;
          break;

        case RichTextList:
        case RichTextTable:
          return true;

        case IRichTextBlockContainer nestedContainer:
          if (HasNonPlainBlocks(nestedContainer))
            return true;
          break;
      }
    }

    return false;
  }

  private static bool HasNonPlainContents(IRichTextFlowContainer container)
  {
    foreach (IRichTextFlowContent content in container.Contents)
    {
      switch (content)
      {
        case RichTextImage:
        case RichTextHyperlink:
          return true;

        // False or null style flags count as plain. Any FontSizeFactor value counts as non-plain
        // here, even 1.0, which HasNoStyle would treat as no style.
        case RichTextRun { Bold: true } or
             RichTextRun { Italic: true } or
             RichTextRun { Underline: true } or
             RichTextRun { FontSizeFactor: not null }:
          return true;

        // A span is non-plain if it has its own style or if any of its contents are non-plain.
        case RichTextSpan span when !span.HasNoStyle || HasNonPlainContents(span):
          return true;

        case IRichTextFlowContainer nestedContainer:
          if (HasNonPlainContents(nestedContainer))
            return true;
          break;
      }
    }

    return false;
  }
}
