/*
 * Tests for AdfRichText, which converts between the rich-text section model and Atlassian Document
 * Format JSON in both directions and renders either side as plain text. Each conversion reports
 * through an out flag whether anything had to be dropped, and the tests pin which constructs set
 * that flag.
 */
using System.Text.Json.Nodes;
using PelteRa.Models.Common.RichText;

namespace PelteRa.Interop.Jira.Tests;

/// <summary>Translation between the rich-text model and Atlassian Document Format.</summary>
public sealed class AdfRichTextTests
{
  // Lists, tables with spans and a nested list at the start of an item survive the trip to ADF
  // and back; a link that is no web address keeps its text but is reported as lost.
  [Fact]
  public void ModelToAdfAndBackKeepsListsAndTableSpans()
  {
    // The numbered list's only item starts straight with a nested bullet list; after the round
    // trip a paragraph sits before it, as the checks on Blocks[0] and Blocks[1] show.
    var section = new RichTextSection();
    var nested = new RichTextList { ListType = ERichTextListType.Bullet };
    nested.Items.Add(Item(Paragraph("inner")));
    var outer = new RichTextList { ListType = ERichTextListType.Numbered };
    outer.Items.Add(Item(nested));
    section.Blocks.Add(outer);
    var table = new RichTextTable();
    var row = new RichTextTableRow();
    // A cell spanning two columns next to a plain cell gives the returned table three columns.
    var wide = new RichTextTableCell { ColumnSpan = 2 };
    wide.Blocks.Add(Paragraph("wide"));
    row.Cells.Add(wide);
    row.Cells.Add(new RichTextTableCell());
    table.Rows.Add(row);
    section.Blocks.Add(table);

    JsonObject adf = AdfRichText.ToAdf(section, out bool lossy);
    Assert.False(lossy);
    RichTextSection back = AdfRichText.ToSection(adf, out lossy);
    Assert.False(lossy);

    var list = (RichTextList)back.Blocks[0];
    Assert.Equal(ERichTextListType.Numbered, list.ListType);
    Assert.IsType<RichTextParagraph>(list.Items[0].Blocks[0]);
    Assert.Equal(ERichTextListType.Bullet, ((RichTextList)list.Items[0].Blocks[1]).ListType);
    var backTable = (RichTextTable)back.Blocks[1];
    Assert.Equal(2u, backTable.Rows[0].Cells[0].ColumnSpan);
    Assert.Equal(3, backTable.Columns.Count);
    // Traced: '1. ' followed by the empty leading paragraph, the nested bullet indented by three
    // spaces, then the table row with cells joined by ' | ' and the empty second cell left blank.
    Assert.Equal("1. \n   • inner\nwide | ", AdfRichText.ToPlainText(back));

    var link = new RichTextHyperlink("peltera://document/1");
    link.Contents.Add(new RichTextRun("see doc"));
    var linked = new RichTextParagraph();
    linked.Contents.Add(link);
    var withLink = new RichTextSection();
    withLink.Blocks.Add(linked);
    JsonObject linkAdf = AdfRichText.ToAdf(withLink, out lossy);
    Assert.True(lossy);
    // content[0] is the paragraph and its content[0] the text node; its link mark is gone while
    // the text survives.
    Assert.Null(linkAdf["content"]![0]!["content"]![0]!["marks"]);
    Assert.Equal("see doc", AdfRichText.ToPlainText(linkAdf));
  }

  // ADF constructs the model cannot carry are reported as lost; their text stays where the model
  // has a place for it.
  [Theory]
  [InlineData("""{"type":"heading","attrs":{"level":2},"content":[{"type":"text","text":"Scope"}]}""", true, "Scope")]
  [InlineData("""{"type":"paragraph","content":[{"type":"text","text":"old","marks":[{"type":"strike"}]}]}""", true, "old")]
  [InlineData("""{"type":"panel","content":[{"type":"paragraph","content":[{"type":"text","text":"Note"}]}]}""", true, "Note")]
  [InlineData("""{"type":"rule"}""", true, "")]
  [InlineData("""{"type":"paragraph","content":[{"type":"mention","attrs":{"text":"@Ada"}},{"type":"status"}]}""", true, "@Ada")]
  [InlineData("""{"type":"paragraph","content":[{"type":"mention","attrs":{"text":"@Ada"}},{"type":"hardBreak"}]}""", false, "@Ada\n")]
  public void ConstructsWithoutModelCounterpartAreReportedLost(string block, bool expectedLossy, string expectedText)
  {
    // Each case is wrapped as the only block of a version 1 doc node.
    JsonNode adf = JsonNode.Parse("""{"type":"doc","version":1,"content":[""" + block + "]}")!;

    RichTextSection section = AdfRichText.ToSection(adf, out bool lossy);

    Assert.Equal(expectedLossy, lossy);
    // A hardBreak is kept as a newline and leaves the flag clear, while the status node beside the
    // same mention sets it.
    Assert.Equal(expectedText, AdfRichText.ToPlainText(section));
  }

  /// <summary>
  /// Paragraph holding a single plain run.
  /// </summary>
  private static RichTextParagraph Paragraph(string text)
  {
    var paragraph = new RichTextParagraph();
    paragraph.Contents.Add(new RichTextRun(text));
    return paragraph;
  }

  private static RichTextListItem Item(IRichTextBlock block)
  {
    var item = new RichTextListItem();
    item.Blocks.Add(block);
    return item;
  }
}
