using System.Xml.Linq;
using Utilities.DotNet.Collections;
using Utilities.DotNet.XML;

namespace PelteRa.Models.Common.RichText;

/// <summary>
/// Rich text hyperlink (inline content containing other inline content)
/// </summary>
public sealed class RichTextHyperlink
: RichTextFlowContentStyleDef,
  IRichTextFlowContent,
  IRichTextFlowContainer
{
  //============================================================================================
  // D E F I N E S

  // P U B L I C   A T T R I B U T E S

  /// <summary>
  /// XML tag name of the rich text hyperlink element
  /// </summary>
  internal const string TAGNAME = "Hyperlink";

  // P R I V A T E   A T T R I B U T E S

  private const string ATTRNAME_HREF = "href";

  //============================================================================================
  // M E M B E R S

  private readonly RichTextFlowContainer m_container;

  //============================================================================================
  // P U B L I C   P R O P E R T I E S

  /// <summary>
  /// Hyperlink target url
  /// </summary>
  public string Target { get; set; }

  /// <inheritdoc/>
  public IListEx<IRichTextFlowContent> Contents => m_container.Contents;

  //============================================================================================
  // C O N S T R U C T I O N

  /// <summary>
  /// Constructs an instance.
  /// </summary>
  public RichTextHyperlink()
  : this(string.Empty)
  {
  }

  /// <summary>
  /// Constructs an instance.
  /// </summary>
  ///
  /// <param name="target">
  /// Hyperlink target url
  /// </param>
  public RichTextHyperlink(string target)
  {
    this.Target = target;
    m_container = new RichTextFlowContainer();
  }

  /// <summary>
  /// Reads XML and constructs an instance from it.
  /// </summary>
  ///
  /// <param name="sourceElement">
  /// Source XML element containing data which defines this instance.
  /// </param>
  public RichTextHyperlink(XElement sourceElement)
  : base(sourceElement)
  {
    // A missing href attribute gives an empty target rather than null.
    this.Target = sourceElement.Attribute(ATTRNAME_HREF)?.Value ?? string.Empty;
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
  public void SaveTo(XElement targetElement, bool canFlattenRun)
  {
    // A hyperlink is always saved as its own element, even when it has no style, so that its
    // target is kept.
    XElement element = new(TAGNAME);
    targetElement.Add(element);

    // The href attribute is always written, even when the target is empty.
    element.SetAttributeValue(ATTRNAME_HREF, this.Target);
    this.SaveStyleTo(element);
    // Child runs may always be flattened here, because a hyperlink always writes its own element
    // and an unstyled run then becomes that element's text.
    m_container.SaveContentsTo(element, canFlattenRun: true);
  }
}
