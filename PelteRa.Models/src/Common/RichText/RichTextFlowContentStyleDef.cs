using System.Xml.Linq;
using Utilities.DotNet.XML;

namespace PelteRa.Models.Common.RichText;

/// <summary>
/// Base class for inline flow content styles.
/// </summary>
public abstract class RichTextFlowContentStyleDef
: IRichTextFlowContentStyleDef
{
  //============================================================================================
  // P U B L I C   P R O P E R T I E S

  /// <inheritdoc/>
  public bool? Bold { get; set; }

  /// <inheritdoc/>
  public bool? Italic { get; set; }

  /// <inheritdoc/>
  public bool? Underline { get; set; }

  /// <inheritdoc/>
  public double? FontSizeFactor { get; set; }

  /// <inheritdoc/>
  public ERichTextFlowDirection? FlowDirection { get; set; }

  /// <inheritdoc/>
  public string? FontFamily { get; set; }

  // P R I V A T E   A T T R I B U T E S

  private const string ATTRNAME_BOLD = "bold";
  private const string ATTRNAME_ITALIC = "italic";
  private const string ATTRNAME_UNDERLINE = "underline";
  private const string ATTRNAME_FONTSIZE = "font-size";
  private const string ATTRNAME_DIRECTION = "direction";
  private const string ATTRNAME_FONTFAMILY = "font-family";

  private const double FONTSIZE_FACTOR_LOWER_LIMIT = 0.99;
  private const double FONTSIZE_FACTOR_UPPER_LIMIT = 1.01;

  //============================================================================================
  // P U B L I C   P R O P E R T I E S

  /// <inheritdoc/>
  public virtual bool HasNoStyle
  {
    get
    {
      // Factors strictly between 0.99 and 1.01 count as unstyled, so a stored "+0%" or a factor
      // left near 1.0 by rounding does not force a styled element on save.
      return !this.Bold.HasValue &&
             !this.Italic.HasValue &&
             !this.Underline.HasValue &&
             !this.FlowDirection.HasValue &&
             this.FontFamily is null &&
             (!this.FontSizeFactor.HasValue || (this.FontSizeFactor.Value > FONTSIZE_FACTOR_LOWER_LIMIT && this.FontSizeFactor.Value < FONTSIZE_FACTOR_UPPER_LIMIT));
    }
  }

  //============================================================================================
  // P U B L I C   M E T H O D S

  /// <inheritdoc/>
  public bool StyleEquals(IRichTextFlowContentStyleDef other)
  {
    // Other must be non-null; its style values are compared directly, apart from the font size,
    // which is compared with a tolerance.
    return this.Bold == other.Bold &&
           this.Italic == other.Italic &&
           this.Underline == other.Underline &&
           NullableDoublesEqual(this.FontSizeFactor, other.FontSizeFactor) &&
           this.FlowDirection == other.FlowDirection &&
           this.FontFamily == other.FontFamily;
  }

  //============================================================================================
  // C O N S T R U C T I O N

  /// <summary>
  /// Creates a new style definition not associated with any element.
  /// </summary>
  protected RichTextFlowContentStyleDef()
  {
  }

  /// <summary>
  /// Reads XML and create a instance from it.
  /// </summary>
  ///
  /// <param name="sourceElement">
  /// Source XML element containing the style data.
  /// </param>
  protected RichTextFlowContentStyleDef(XElement sourceElement)
  {
    this.Bold = sourceElement.OptionalAttributeBool(ATTRNAME_BOLD);
    this.Italic = sourceElement.OptionalAttributeBool(ATTRNAME_ITALIC);
    this.Underline = sourceElement.OptionalAttributeBool(ATTRNAME_UNDERLINE);
    this.FlowDirection = sourceElement.OptionalAttributeEnum<ERichTextFlowDirection>(ATTRNAME_DIRECTION);
    this.FontFamily = sourceElement.OptionalAttribute(ATTRNAME_FONTFAMILY);

    string? fontSize = sourceElement.OptionalAttribute(ATTRNAME_FONTSIZE);
    if (fontSize is not null)
    {
      // The percent sign is required; a bare number such as "120" is rejected rather than being
      // read as an absolute size.
      if (!fontSize.EndsWith('%'))
        throw new XmlFileProcessingException("Invalid font size format", sourceElement);

      // The leading plus is stripped before parsing so that the remaining text, minus the trailing
      // percent sign, is a plain number.
      if (fontSize.StartsWith('+'))
        fontSize = fontSize[1..];

      if (!double.TryParse(fontSize[..^1], out double factor))
        throw new XmlFileProcessingException("Invalid font size format", sourceElement);

      // A stored value of "+25%" or "25%" gives a factor of 1.25, and "-20%" gives 0.8; the sign
      // is optional for growth but required for shrinking.
      this.FontSizeFactor = 1.0 + (factor / 100.0);
    }
  }

  //============================================================================================
  // P R O T E C T E D   M E T H O D S

  /// <summary>
  /// Saves the style definition to the provided XML element.
  /// </summary>
  ///
  /// <param name="targetElement">
  /// Target XML element where the style data will be saved.
  /// </param>
  protected virtual void SaveStyleTo(XElement targetElement)
  {
    if (this.Bold.HasValue)
      targetElement.SetAttributeValue(ATTRNAME_BOLD, this.Bold.Value);
    if (this.Italic.HasValue)
      targetElement.SetAttributeValue(ATTRNAME_ITALIC, this.Italic.Value);
    if (this.Underline.HasValue)
      targetElement.SetAttributeValue(ATTRNAME_UNDERLINE, this.Underline.Value);

    if (this.FontSizeFactor.HasValue)
    {
      // Factors inside the neutral band (0.99, 1.01) write no font-size attribute, which matches
      // HasNoStyle treating them as unset.
      if (this.FontSizeFactor.Value <= FONTSIZE_FACTOR_LOWER_LIMIT)
      {
        // The result is rounded to a whole percent, for example 0.85 becomes "-15%"; the minus
        // sign comes from the number itself.
        double? percent = (this.FontSizeFactor - 1.0) * 100.0;
        targetElement.SetAttributeValue(ATTRNAME_FONTSIZE, $"{percent:F0}%");
      }
      else if (this.FontSizeFactor.Value >= FONTSIZE_FACTOR_UPPER_LIMIT)
      {
        double? percent = (this.FontSizeFactor - 1.0) * 100.0;
        // Positive percents get an explicit plus so the saved form matches what the constructor
        // accepts, for example 1.5 becomes "+50%".
        targetElement.SetAttributeValue(ATTRNAME_FONTSIZE, $"+{percent:F0}%");
      }
    }

    if (this.FlowDirection.HasValue)
      targetElement.SetAttributeValue(ATTRNAME_DIRECTION, this.FlowDirection.ToString());
    if (this.FontFamily is not null)
      targetElement.SetAttributeValue(ATTRNAME_FONTFAMILY, this.FontFamily);
  }

  //============================================================================================
  // P R I V A T E   M E T H O D S

  private static bool NullableDoublesEqual(double? a, double? b)
  {
    if (a is not null && b is not null)
      return Math.Abs(a.Value - b.Value) < 0.01;
    else
      return a.HasValue == b.HasValue;
  }
}
