using System.Xml.Linq;
using Utilities.DotNet.Collections;

namespace PelteRa.Models.Common.RichText;

/// <summary>
/// Rich text paragraph (block content containing inline content)
/// </summary>
public sealed class RichTextParagraph
:
  RichTextBlockStyleDef,
  IRichTextBlock,
  IRichTextFlowContainer
{
  //============================================================================================
  // D E F I N E S

  // P U B L I C   A T T R I B U T E S

  /// <summary>
  /// XML tag name of the rich text paragraph element
  /// </summary>
  internal const string TAGNAME = "Paragraph";

  //============================================================================================
  // M E M B E R S

  private readonly RichTextFlowContainer m_container;

  //============================================================================================
  // P U B L I C   P R O P E R T I E S

  /// <inheritdoc/>
  public IListEx<IRichTextFlowContent> Contents => m_container.Contents;

  //============================================================================================
  // C O N S T R U C T I O N

  /// <summary>
  /// Constructs an instance.
  /// </summary>
  public RichTextParagraph()
  {
    m_container = new RichTextFlowContainer();
  }

  /// <summary>
  /// Reads XML and construct an instance from it.
  /// </summary>
  ///
  /// <param name="sourceElement">
  /// Source XML element containing the rich text paragraph element.
  /// </param>
  public RichTextParagraph(XElement sourceElement)
  : base(sourceElement)
  {
    // The flow container parses the paragraph's children as inline content.
    m_container = new RichTextFlowContainer(sourceElement);
  }

  //============================================================================================
  // P U B L I C   M E T H O D S

  /// <inheritdoc/>
  public void CompactContents()
  {
    m_container.CompactContents();
  }

  /// <inheritdoc/>
  public void SaveTo(XElement targetElement)
  {
    XElement element = new(TAGNAME);
    targetElement.Add(element);

    this.SaveStyleTo(element);
    // Unstyled runs directly inside a paragraph may be written as bare text inside the Paragraph
    // element.
    m_container.SaveContentsTo(element, canFlattenRun: true);
  }
}
