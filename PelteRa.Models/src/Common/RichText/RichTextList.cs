using System.Xml.Linq;
using Utilities.DotNet.Collections;
using Utilities.DotNet.XML;

namespace PelteRa.Models.Common.RichText;

/// <summary>
/// Rich text list (block content containing list items)
/// </summary>
public sealed class RichTextList
:
  RichTextBlockStyleDef,
  IRichTextBlock
{
  //============================================================================================
  // D E F I N E S

  // P U B L I C   A T T R I B U T E S

  /// <summary>
  /// XML tag name of the rich text list element
  /// </summary>
  internal const string TAGNAME = "List";

  // P R I V A T E   A T T R I B U T E S

  private const string ATTRNAME_TYPE = "type";

  //============================================================================================
  // M E M B E R S

  private readonly ListEx<RichTextListItem> m_items = [];

  //============================================================================================
  // P U B L I C   P R O P E R T I E S

  /// <summary>
  /// Gets or sets the list type.
  /// </summary>
  public ERichTextListType ListType { get; set; }

  /// <summary>
  /// Gets the list items.
  /// </summary>
  public IListEx<RichTextListItem> Items => m_items;

  //============================================================================================
  // C O N S T R U C T I O N

  /// <summary>
  /// Constructs an instance.
  /// </summary>
  public RichTextList()
  {
  }

  /// <summary>
  /// Reads XML and construct an instance from it.
  /// </summary>
  ///
  /// <param name="sourceElement">
  /// Source XML element containing the rich text list element.
  /// </param>
  public RichTextList(XElement sourceElement)
  : base(sourceElement)
  {
    // The type attribute is mandatory, and loading fails if it is missing or not a valid list
    // type.
    this.ListType = sourceElement.MandatoryAttributeEnum<ERichTextListType>(ATTRNAME_TYPE);

    foreach (XElement elem in sourceElement.Elements())
    {
      switch (elem.Name.LocalName)
      {
        case RichTextListItem.TAGNAME:
          m_items.Add(new RichTextListItem(elem));
          break;

        default:
          throw new XmlFileProcessingException("Unsupported list item type: " + elem.Name.LocalName, elem);
      }
    }
  }

  //============================================================================================
  // P U B L I C   M E T H O D S

  /// <inheritdoc/>
  public void CompactContents()
  {
    foreach (RichTextListItem item in m_items)
      item.CompactContents();
  }

  /// <inheritdoc/>
  public void SaveTo(XElement targetElement)
  {
    XElement element = new(TAGNAME);
    targetElement.Add(element);

    // The list type is stored under its enum member name, which is the form the constructor
    // parses.
    element.SetAttributeValue(ATTRNAME_TYPE, this.ListType.ToString());
    this.SaveStyleTo(element);

    // Items are saved in list order, each as its own ListItem child.
    foreach (RichTextListItem item in m_items)
      item.SaveTo(element);
  }
}
