using System.Globalization;
using System.Xml.Linq;
using Utilities.DotNet.XML;

namespace PelteRa.Models.Common.RichText;

/// <summary>
/// Base class for block content styles: the inline style plus alignment and indent.
/// </summary>
public abstract class RichTextBlockStyleDef
: RichTextFlowContentStyleDef,
  IRichTextBlockStyleDef
{
  //============================================================================================
  // D E F I N E S

  // P R I V A T E   A T T R I B U T E S

  private const string ATTRNAME_ALIGNMENT = "alignment";
  private const string ATTRNAME_INDENT = "indent";

  //============================================================================================
  // M E M B E R S

  private double? m_indent;

  //============================================================================================
  // P U B L I C   P R O P E R T I E S

  /// <inheritdoc/>
  public ERichTextAlignment? Alignment { get; set; }

  /// <inheritdoc/>
  public double Indent
  {
    get => m_indent ?? 0.0;
    set => m_indent = value;
  }

  /// <summary>
  /// Whether an indent was set (or read), as opposed to the default of 0.
  /// </summary>
  public bool HasIndent => m_indent.HasValue;

  /// <inheritdoc/>
  public override bool HasNoStyle => base.HasNoStyle && !this.Alignment.HasValue && !this.HasIndent;

  //============================================================================================
  // C O N S T R U C T I O N

  /// <summary>
  /// Creates a new style definition not associated with any element.
  /// </summary>
  protected RichTextBlockStyleDef()
  {
  }

  /// <summary>
  /// Reads XML and create a instance from it.
  /// </summary>
  ///
  /// <param name="sourceElement">
  /// Source XML element containing the style data.
  /// </param>
  protected RichTextBlockStyleDef(XElement sourceElement)
  : base(sourceElement)
  {
    this.Alignment = sourceElement.OptionalAttributeEnum<ERichTextAlignment>(ATTRNAME_ALIGNMENT);
    if (sourceElement.OptionalAttribute(ATTRNAME_INDENT) is not null)
      m_indent = sourceElement.MandatoryAttributeDouble(ATTRNAME_INDENT);
  }

  //============================================================================================
  // P R O T E C T E D   M E T H O D S

  /// <inheritdoc/>
  protected override void SaveStyleTo(XElement targetElement)
  {
    base.SaveStyleTo(targetElement);

    if (this.Alignment.HasValue)
      targetElement.SetAttributeValue(ATTRNAME_ALIGNMENT, this.Alignment.ToString());
    if (m_indent.HasValue)
      targetElement.SetAttributeValue(ATTRNAME_INDENT, m_indent.Value.ToString(CultureInfo.InvariantCulture));
  }
}
