using System.Xml.Linq;

namespace PelteRa.Models.Common.RichText;

/// <summary>
/// Rich text inline text run.
/// </summary>
public sealed class RichTextRun
:
  RichTextFlowContentStyleDef,
  IRichTextFlowContent
{
  //============================================================================================
  // D E F I N E S

  // P U B L I C   A T T R I B U T E S

  /// <summary>
  /// XML tag name of the rich text run element
  /// </summary>
  internal const string TAGNAME = "Text";

  //============================================================================================
  // P U B L I C   P R O P E R T I E S

  /// <summary>
  /// The text content
  /// </summary>
  public string Text { get; set; }

  //============================================================================================
  // C O N S T R U C T I O N

  /// <summary>
  /// Constructs an instance.
  /// </summary>
  public RichTextRun()
  {
    this.Text = string.Empty;
  }

  /// <summary>
  /// Constructs an instance.
  /// </summary>
  public RichTextRun(string text)
  {
    this.Text = text;
  }

  /// <summary>
  /// Reads XML and constructs an instance from it.
  /// </summary>
  ///
  /// <param name="sourceElement">
  /// Source XML element containing data which defines this instance.
  /// </param>
  public RichTextRun(XElement sourceElement)
  : base(sourceElement)
  {
    // The element value joins all descendant text, so nested markup inside a Text element is lost.
    this.Text = sourceElement.Value;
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
    // An unstyled run is written as the parent's text only when flattening is allowed. SetValue
    // replaces all of the parent's existing content, including earlier child elements.
    if (canFlattenRun && this.HasNoStyle)
    {
      targetElement.SetValue(this.Text);
      return;
    }

    XElement element = new(TAGNAME);
    targetElement.Add(element);

    this.SaveStyleTo(element);
    element.SetValue(this.Text);
  }
}
