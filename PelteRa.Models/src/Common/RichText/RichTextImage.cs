using System.Globalization;
using System.Xml.Linq;
using Utilities.DotNet.XML;
using Utilities.DotNet.Collections;

namespace PelteRa.Models.Common.RichText;

/// <summary>
/// Rich text inline image element.
/// </summary>
public sealed class RichTextImage
:
  IRichTextFlowContent
{
  //============================================================================================
  // D E F I N E S

  // P U B L I C   A T T R I B U T E S

  /// <summary>
  /// XML tag name of the rich text image element
  /// </summary>
  internal const string TAGNAME = "Image";

  // P R I V A T E   A T T R I B U T E S

  private const string HEIGHT_ATTRNAME = "height";
  private const string WIDTH_ATTRNAME = "width";

  //============================================================================================
  // P U B L I C   P R O P E R T I E S

  /// <summary>
  /// The binary contents of the image
  /// </summary>
  public byte[] Content { get; set; }

  /// <summary>
  /// Image height, NaN if height attribute is not set
  /// </summary>
  public double Height { get; set; }

  /// <summary>
  /// Image width, NaN if width attribute is not set
  /// </summary>
  public double Width { get; set; }

  //============================================================================================
  // C O N S T R U C T I O N

  /// <summary>
  /// Constructs an instance.
  /// </summary>
  public RichTextImage(byte[] contents, double height, double width)
  {
    this.Content = contents;
    this.Height = height;
    this.Width = width;
  }

  /// <summary>
  /// Reads XML and constructs an instance from it.
  /// </summary>
  ///
  /// <param name="sourceElement">
  /// Source XML element containing data which defines this instance.
  /// </param>
  public RichTextImage(XElement sourceElement)
  {
    try
    {
      // Invalid Base64 in the element text is rethrown as an XML processing error that names the
      // source element.
      this.Content = Convert.FromBase64String(sourceElement.Value);
    }
    catch (Exception ex)
    {
      throw new XmlFileProcessingException("Invalid image value", sourceElement, ex);
    }

    // A missing width or height attribute yields NaN. NaN also passes the range checks below,
    // because every comparison with NaN is false.
    this.Width = sourceElement.OptionalAttributeDouble(WIDTH_ATTRNAME, double.NaN);
    this.Height = sourceElement.OptionalAttributeDouble(HEIGHT_ATTRNAME, double.NaN);
    // Zero, negative and infinite sizes are rejected.
    if (double.IsInfinity(this.Width) || this.Width <= 0.0)
      throw new XmlFileProcessingException("Image width must be a positive number", sourceElement);
    if (double.IsInfinity(this.Height) || this.Height <= 0.0)
      throw new XmlFileProcessingException("Image height must be a positive number", sourceElement);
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
    XElement element = new(TAGNAME);
    targetElement.Add(element);

    element.SetValue(Convert.ToBase64String(this.Content));

    // The size is written only when both dimensions are set, with two decimals and invariant
    // culture, for example 12.5 becomes "12.50".
    if (!double.IsNaN(this.Height) && !double.IsNaN(this.Width))
    {
      element.SetAttributeValue(WIDTH_ATTRNAME, this.Width.ToString("F2", CultureInfo.InvariantCulture));
      element.SetAttributeValue(HEIGHT_ATTRNAME, this.Height.ToString("F2", CultureInfo.InvariantCulture));
    }
  }
}
