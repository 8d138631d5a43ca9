using System.Xml.Linq;
using Utilities.DotNet.Collections;
using Utilities.DotNet.XML;

namespace PelteRa.Models.Common.RichText;

/// <summary>
/// Inline content held by paragraphs, spans and hyperlinks; reads, compacts and writes it.
/// </summary>
internal sealed class RichTextFlowContainer
: IRichTextFlowContainer
{
  //============================================================================================
  // M E M B E R S

  private readonly ListEx<IRichTextFlowContent> m_contents = [];

  //============================================================================================
  // P U B L I C   P R O P E R T I E S

  /// <inheritdoc/>
  public IListEx<IRichTextFlowContent> Contents => m_contents;

  //============================================================================================
  // C O N S T R U C T I O N

  /// <summary>
  /// Constructs an empty container.
  /// </summary>
  public RichTextFlowContainer()
  {
  }

  /// <summary>
  /// Reads the inline content of the given element: bare text is an unstyled run.
  /// </summary>
  ///
  /// <param name="sourceElement">
  /// Source XML element whose child nodes are the inline content.
  /// </param>
  public RichTextFlowContainer(XElement sourceElement)
  {
    foreach (XNode node in sourceElement.Nodes())
    {
      switch (node)
      {
        case XText text:
          m_contents.Add(new RichTextRun(text.Value));
          break;

        case XElement elem:
          m_contents.Add(elem.Name.LocalName switch
          {
            RichTextRun.TAGNAME => new RichTextRun(elem),
            RichTextSpan.TAGNAME => new RichTextSpan(elem),
            RichTextHyperlink.TAGNAME => new RichTextHyperlink(elem),
            RichTextImage.TAGNAME => new RichTextImage(elem),
            RichTextLineBreak.TAGNAME => new RichTextLineBreak(),
            _ => throw new XmlFileProcessingException("Unsupported inline content type: " + elem.Name.LocalName, elem)
          });
          break;
      }
    }
  }

  //============================================================================================
  // P U B L I C   M E T H O D S

  /// <summary>
  /// Compacts the contents and merges adjacent runs of equal style into one.
  /// </summary>
  public void CompactContents()
  {
    for (int i = 0; i < m_contents.Count; i++)
    {
      m_contents[i].CompactContents();

      if (i > 0 && m_contents[i] is RichTextRun run && m_contents[i - 1] is RichTextRun previous && previous.StyleEquals(run))
      {
        previous.Text += run.Text;
        m_contents.RemoveAt(i);
        i--;
      }
    }
  }

  /// <summary>
  /// Writes the contents into the given element.
  /// </summary>
  ///
  /// <param name="targetElement">
  /// Target XML element.
  /// </param>
  /// <param name="canFlattenRun">
  /// Whether an unstyled run may be written as the element's bare text; done only when it is the
  /// sole content, since bare text replaces the element's value.
  /// </param>
  public void SaveContentsTo(XElement targetElement, bool canFlattenRun)
  {
    bool flatten = canFlattenRun && m_contents.Count == 1;

    foreach (IRichTextFlowContent content in m_contents)
      content.SaveTo(targetElement, flatten);
  }
}
