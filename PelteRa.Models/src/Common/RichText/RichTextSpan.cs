using System.Xml.Linq;
using Utilities.DotNet.Collections;

namespace PelteRa.Models.Common.RichText;

/// <summary>
/// Rich text inline span (inline content container)
/// </summary>
public sealed class RichTextSpan
:
  RichTextFlowContentStyleDef,
  IRichTextFlowContent,
  IRichTextFlowContainer
{
  //============================================================================================
  // D E F I N E S

  // P U B L I C   A T T R I B U T E S

  /// <summary>
  /// XML tag name of the rich text span element
  /// </summary>
  internal const string TAGNAME = "Span";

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
  public RichTextSpan()
  {
    m_container = new RichTextFlowContainer();
  }

  /// <summary>
  /// Reads XML and constructs an instance from it.
  /// </summary>
  ///
  /// <param name="sourceElement">
  /// Source XML element containing data which defines this instance.
  /// </param>
  public RichTextSpan(XElement sourceElement)
  : base(sourceElement)
  {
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
    // An unstyled span dissolves into its parent and passes on the parent's flattening permission
    // rather than forcing it.
    if (this.HasNoStyle)
    {
      m_container.SaveContentsTo(targetElement, canFlattenRun);
      return;
    }

    XElement element = new(TAGNAME);
    targetElement.Add(element);

    this.SaveStyleTo(element);
    // Inside a styled Span element, unstyled runs may always be written as the span's text.
    m_container.SaveContentsTo(element, canFlattenRun: true);
  }
}
