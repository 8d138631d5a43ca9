using System.Xml.Linq;

namespace PelteRa.Models.Common.RichText;

/// <summary>
/// Rich text inline line break element. Causes the text after it to flow to the next line.
/// </summary>
public sealed class RichTextLineBreak
:
  IRichTextFlowContent
{
  //============================================================================================
  // D E F I N E S

  // P U B L I C   A T T R I B U T E S

  /// <summary>
  /// XML tag name of the rich text line break element
  /// </summary>
  internal const string TAGNAME = "LineBreak";

  //============================================================================================
  // C O N S T R U C T I O N

  /// <summary>
  /// Constructs an instance.
  /// </summary>
  public RichTextLineBreak()
  {
  }

  //============================================================================================
  // P U B L I C   M E T H O D S

  /// <inheritdoc/>
  public void CompactContents()
  {
  }

  /// <inheritdoc/>
  public void SaveTo(XElement targetElement, bool canFlattenRun)
  {
    // The line break is always written as an empty element and carries no style; the canFlattenRun
    // argument is ignored.
    targetElement.Add(new XElement(TAGNAME));
  }
}
