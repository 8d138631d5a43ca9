using System.Xml.Linq;
using Utilities.DotNet.Collections;
using Utilities.DotNet.XML;

namespace PelteRa.Models.Common.RichText;

/// <summary>
/// Block content held by sections, list items and table cells; reads, compacts and writes it.
/// </summary>
internal sealed class RichTextBlockContainer
: IRichTextBlockContainer
{
  //============================================================================================
  // M E M B E R S

  private readonly ListEx<IRichTextBlock> m_blocks = [];

  //============================================================================================
  // P U B L I C   P R O P E R T I E S

  /// <inheritdoc/>
  public IListEx<IRichTextBlock> Blocks => m_blocks;

  //============================================================================================
  // C O N S T R U C T I O N

  /// <summary>
  /// Constructs an empty container.
  /// </summary>
  public RichTextBlockContainer()
  {
  }

  /// <summary>
  /// Reads the blocks among the child elements of the given element.
  /// </summary>
  ///
  /// <param name="sourceElement">
  /// Source XML element whose child elements are the blocks.
  /// </param>
  public RichTextBlockContainer(XElement sourceElement)
  {
    foreach (XElement elem in sourceElement.Elements())
    {
      m_blocks.Add(elem.Name.LocalName switch
      {
        RichTextParagraph.TAGNAME => new RichTextParagraph(elem),
        RichTextList.TAGNAME => new RichTextList(elem),
        RichTextSection.TAGNAME => new RichTextSection(elem),
        RichTextTable.TAGNAME => new RichTextTable(elem),
        _ => throw new XmlFileProcessingException("Unsupported block content type: " + elem.Name.LocalName, elem)
      });
    }
  }

  //============================================================================================
  // P U B L I C   M E T H O D S

  /// <summary>
  /// Compacts the contents of every block.
  /// </summary>
  public void CompactContents()
  {
    foreach (IRichTextBlock block in m_blocks)
      block.CompactContents();
  }

  /// <summary>
  /// Writes the blocks, in order, into the given element.
  /// </summary>
  ///
  /// <param name="targetElement">
  /// Target XML element.
  /// </param>
  public void SaveContentsTo(XElement targetElement)
  {
    foreach (IRichTextBlock block in m_blocks)
      block.SaveTo(targetElement);
  }
}
