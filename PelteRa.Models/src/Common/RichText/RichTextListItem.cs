using System.Xml.Linq;
using Utilities.DotNet.Collections;

namespace PelteRa.Models.Common.RichText;

/// <summary>
/// List items inside rich text list.
/// </summary>
public sealed class RichTextListItem
:
  RichTextBlockStyleDef,
  IRichTextBlockContainer
{
  //============================================================================================
  // D E F I N E S

  // P U B L I C   A T T R I B U T E S

  /// <summary>
  /// XML tag name of the rich text list item element
  /// </summary>
  internal const string TAGNAME = "ListItem";

  //============================================================================================
  // M E M B E R S

  private readonly RichTextBlockContainer m_container;

  //============================================================================================
  // P U B L I C   P R O P E R T I E S

  /// <inheritdoc/>
  public IListEx<IRichTextBlock> Blocks => m_container.Blocks;

  //============================================================================================
  // C O N S T R U C T I O N

  /// <summary>
  /// Constructs an instance.
  /// </summary>
  public RichTextListItem()
  {
    m_container = new RichTextBlockContainer();
  }

  /// <summary>
  /// Reads XML and construct an instance from it.
  /// </summary>
  ///
  /// <param name="sourceElement">
  /// Source XML element containing the rich text list item element.
  /// </param>
  public RichTextListItem(XElement sourceElement)
  : base(sourceElement)
  {
    // The block container reads the item's child elements as blocks; style attributes are read
    // first by the base constructor.
    m_container = new RichTextBlockContainer(sourceElement);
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

    // Style attributes are written before the contents. A list item is always written as its own
    // element, even when it has no style.
    this.SaveStyleTo(element);
    m_container.SaveContentsTo(element);
  }
}
