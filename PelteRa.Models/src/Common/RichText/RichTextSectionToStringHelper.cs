/*
 * Turns a rich text attribute value into a one-line preview, optionally limited in length.
 * Paragraph ends and line breaks become " | " and images become a quoted placeholder. Lists, list
 * items, sections and spans are flattened recursively, while tables and hyperlinks add nothing.
 * Both walkers check the builder length before each item and stop once the limit is reached. The
 * caller then cuts the text to the limit and adds the ellipsis.
 */
using System.Text;
using PelteRa.Models.Common.Attributes.Values.Implementation;

namespace PelteRa.Models.Common.RichText;

internal static class RichTextSectionToStringHelper
{
  internal const string ELLIPSIS = "...";
  internal const string IMAGE_PLACEHOLDER = "\"Image\"";
  internal const string NEWLINE_PLACEHOLDER = " | ";

  internal static string RichTextBoxValueToString(
    RichTextAttributeValue value,
    int? maxLength
  )
  {
    if (value is null)
      return string.Empty;

    RichTextSection? section = value.RawValue as RichTextSection;
    if (section is null)
      return string.Empty;

    StringBuilder stringBuilder = new();
    AppendContentFromBlocks(section.Blocks, stringBuilder, maxLength);

    // Only CR and LF are trimmed, so the " | " written after the last paragraph stays in the
    // result.
    string result = stringBuilder.ToString().TrimEnd('\r', '\n');
    // For example, with maxLength 5 and a single run "Hello world", the whole run is appended,
    // because the check runs only before each item. The 11 characters are then cut to "Hello" and
    // returned as "Hello...".
    if (maxLength is not null && result.Length > maxLength.Value)
      result = result[..maxLength.Value] + ELLIPSIS;

    return result;
  }

  internal static void AppendContentFromBlocks(
    IEnumerable<IRichTextBlock> blocks,
    StringBuilder stringBuilder,
    int? maxLength
  )
  {
    foreach (IRichTextBlock block in blocks)
    {
      // A nested call that returns early leaves the caller's loop running, but this check stops it
      // at the caller's next block.
      if (maxLength is not null && stringBuilder.Length >= maxLength.Value)
        return;

      switch (block)
      {
        case RichTextParagraph paragraph:
          AppendContentFromFlowContents(paragraph.Contents, stringBuilder, maxLength);
          stringBuilder.Append(NEWLINE_PLACEHOLDER);
          break;

        case RichTextList list:
          foreach (RichTextListItem listItem in list.Items)
            AppendContentFromBlocks(listItem.Blocks, stringBuilder, maxLength);
          break;

        case RichTextSection section:
          AppendContentFromBlocks(section.Blocks, stringBuilder, maxLength);
          break;
      }
    }
  }

  internal static void AppendContentFromFlowContents(
    IEnumerable<IRichTextFlowContent> contents,
    StringBuilder stringBuilder,
    int? maxLength
  )
  {
    foreach (IRichTextFlowContent content in contents)
    {
      if (maxLength is not null && stringBuilder.Length >= maxLength.Value)
        return;

      switch (content)
      {
        case RichTextRun run:
          stringBuilder.Append(run.Text);
          break;

        case RichTextImage:
          stringBuilder.Append(IMAGE_PLACEHOLDER);
          break;

        case RichTextLineBreak:
          stringBuilder.Append(NEWLINE_PLACEHOLDER);
          break;

        case RichTextSpan span:
          AppendContentFromFlowContents(span.Contents, stringBuilder, maxLength);
          break;
      }
    }
  }
}
