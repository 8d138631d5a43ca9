using System.Xml.Linq;
using Utilities.DotNet.Collections;

namespace PelteRa.Models.Common.RichText;

/// <summary>
/// Rich text section (block content containing other block content)
/// </summary>
public sealed class RichTextSection
:
  RichTextBlockStyleDef,
  IRichTextBlock,
  IRichTextBlockContainer
{
  //============================================================================================
  // D E F I N E S

  // P U B L I C   A T T R I B U T E S

  /// <summary>
  /// XML tag name of the rich text section element
  /// </summary>
  internal const string TAGNAME = "Section";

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
  public RichTextSection()
  {
    m_container = new RichTextBlockContainer();
  }

  /// <summary>
  /// Reads XML and construct an instance from it.
  /// </summary>
  ///
  /// <param name="sourceElement">
  /// Source XML element containing the rich text section element.
  /// </param>
  public RichTextSection(XElement sourceElement)
  : base(sourceElement)
  {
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
    // An unstyled section writes its blocks straight into the parent and leaves no Section
    // element, so the section wrapper does not survive a save and load cycle.
    if (this.HasNoStyle)
    {
      m_container.SaveContentsTo(targetElement);
      return;
    }

    XElement element = new(TAGNAME);
    targetElement.Add(element);

    this.SaveStyleTo(element);
    m_container.SaveContentsTo(element);
  }
}
