/*
 * Holds the maximum character length of a plain-text attribute, stores it as an optional XML
 * attribute, and flags longer values with a warning. Every change passes through coercion, which
 * keeps the limit non-negative.
 */
using System.Xml.Linq;

using PelteRa.Models.I18N;
using PelteRa.Models.Issues;

using Utilities.DotNet.XML;


namespace PelteRa.Models.Common.Attributes.Datatypes.Configs.Implementation
{

  internal sealed class PlainTextAttributeDatatypeConfig : AttributeDatatypeConfig<string>, IPlainTextAttributeDatatypeConfig
  {
    public override EAttributeDataType Type => EAttributeDataType.PlainText;

    public override bool HasDefaultValues => MaxLength == int.MaxValue;
    public int MaxLength
    {
      get => m_maxLength;
      set
      {
        if (m_maxLength == value)
          return;

        SetProperty(ref m_maxLength, value);
        OnPropertyChanged(nameof(HasDefaultValues));
        // Setting -5 first stores -5. Coercion then assigns 0, which re-enters this setter and
        // raises a second notification.
        OnMaxLengthChanged();
      }
    }

    public override IIssueInfo? ValidateValue(string value)
    {
      // A string of exactly MaxLength characters passes; with MaxLength 0, only the empty string
      // passes.
      if (value.Length > MaxLength)
        return new Issues.Implementation.IssueInfo(EIssueSeverity.Warning, LibraryLocalizer.Localize($"The value has more characters than the maximum allowed ({MaxLength})"));

      return null;
    }


    internal PlainTextAttributeDatatypeConfig()
    {
      MaxLength = int.MaxValue;
    }

    internal PlainTextAttributeDatatypeConfig(XElement sourceElement)
    {
      MaxLength = sourceElement.OptionalAttributeInt(MAXLENGTH_ATTRNAME, int.MaxValue);
      CoerceMaxLength();
    }


    internal override void SaveTo(XElement targetElement)
    {
      // The default int.MaxValue is left out of the XML and comes back as the fallback when
      // reading.
      if (MaxLength != int.MaxValue)
        targetElement.SetAttributeValue(MAXLENGTH_ATTRNAME, MaxLength);
    }

    private void CoerceMaxLength()
    {
      if (MaxLength < 0)
        MaxLength = 0;
    }

    private void OnMaxLengthChanged()
    {
      CoerceMaxLength();
    }


    private const string MAXLENGTH_ATTRNAME = "maxLen";

    private int m_maxLength;
  }

}
