/*
 * Holds the inclusive minimum and maximum bounds of an integer attribute, reads them from and
 * writes them to XML attributes, and checks values against them. Changing either bound raises
 * change notifications for the bound and for HasDefaultValues. It then recomputes both bound
 * validation statuses, since an inverted pair flags each side. A value outside the bounds produces
 * a warning issue rather than an exception.
 */
using System;
using System.Xml.Linq;

using PelteRa.Models.I18N;
using PelteRa.Models.Issues;

using Utilities.DotNet.XML;


namespace PelteRa.Models.Common.Attributes.Datatypes.Configs.Implementation
{

  internal sealed class IntegerAttributeDatatypeConfig : AttributeDatatypeConfig<int>, IIntegerAttributeDatatypeConfig
  {
    public override EAttributeDataType Type => EAttributeDataType.Integer;

    /// <summary>
    /// The defaults are the full int range. SaveTo leaves these values out, and loading uses them
    /// when an attribute is missing.
    /// </summary>
    public override bool HasDefaultValues => MinValue == int.MinValue && MaxValue == int.MaxValue;
    public int MinValue
    {
      get => m_minValue;
      set
      {
        if (m_minValue == value)
          return;

        SetProperty(ref m_minValue, value);
        OnPropertyChanged(nameof(HasDefaultValues));
        // Both statuses are refreshed here, since each depends on how MinValue compares to
        // MaxValue.
        OnMinValueChanged();
      }
    }

    public int MaxValue
    {
      get => m_maxValue;
      set
      {
        if (m_maxValue == value)
          return;

        SetProperty(ref m_maxValue, value);
        OnPropertyChanged(nameof(HasDefaultValues));
        OnMaxValueChanged();
      }
    }

    public IIssueInfo? MinValueValidationStatus
    {
      get => m_minValueValidationStatus;
      private set
      {
        if (Equals(m_minValueValidationStatus, value))
          return;

        m_minValueValidationStatus = value;
        OnPropertyChanged(nameof(MinValueValidationStatus));
      }
    }

    public IIssueInfo? MaxValueValidationStatus
    {
      get => m_maxValueValidationStatus;
      private set
      {
        if (Equals(m_maxValueValidationStatus, value))
          return;

        m_maxValueValidationStatus = value;
        OnPropertyChanged(nameof(MaxValueValidationStatus));
      }
    }

    public override IIssueInfo? ValidateValue(int value)
    {
      // The bounds are inclusive: with MinValue 1 and MaxValue 10, both 1 and 10 return null,
      // while 0 and 11 return warnings. When the bounds are inverted, the minimum check is applied
      // first.
      if (value < MinValue)
        return new Issues.Implementation.IssueInfo(EIssueSeverity.Warning, LibraryLocalizer.Localize($"The value is below the minimum allowed value ({MinValue})"));
      else if (value > MaxValue)
        return new Issues.Implementation.IssueInfo(EIssueSeverity.Warning, LibraryLocalizer.Localize($"The value is above the maximum allowed value ({MaxValue})"));

      return null;
    }


    internal IntegerAttributeDatatypeConfig()
    {
      // The fields start at 0, so both assignments differ from them and run the setters, which
      // leaves both statuses null.
      MinValue = int.MinValue;
      MaxValue = int.MaxValue;
    }

    internal IntegerAttributeDatatypeConfig(XElement sourceElement)
    {
      MinValue = sourceElement.OptionalAttributeInt(MINVALUE_ATTRNAME, int.MinValue);
      MaxValue = sourceElement.OptionalAttributeInt(MAXVALUE_ATTRNAME, int.MaxValue);

      // If both stored bounds read as 0, the same as the fields' initial values, neither setter
      // gets past its early return. These calls make sure the statuses are still computed after
      // loading.
      ValidateMinValue();
      ValidateMaxValue();
    }


    internal override void SaveTo(XElement targetElement)
    {
      // Only non-default bounds are written, which matches the defaults used when reading, so a
      // round trip restores the same values.
      if (MinValue != int.MinValue)
        targetElement.SetAttributeValue(MINVALUE_ATTRNAME, MinValue);

      if (MaxValue != int.MaxValue)
        targetElement.SetAttributeValue(MAXVALUE_ATTRNAME, MaxValue);
    }

    private void ValidateMinValue()
    {
      if (MinValue > MaxValue)
        MinValueValidationStatus = new Issues.Implementation.IssueInfo(EIssueSeverity.Warning, LibraryLocalizer.Localize($"The minimum value is greater than the maximum value"));
      else
        MinValueValidationStatus = null;
    }

    private void ValidateMaxValue()
    {
      if (MaxValue < MinValue)
        MaxValueValidationStatus = new Issues.Implementation.IssueInfo(EIssueSeverity.Warning, LibraryLocalizer.Localize($"The maximum value is less than the minimum value"));
      else
        MaxValueValidationStatus = null;
    }

    private void OnMinValueChanged()
    {
      ValidateMinValue();
      ValidateMaxValue();
    }

    private void OnMaxValueChanged()
    {
      ValidateMinValue();
      ValidateMaxValue();
    }


    private const string MINVALUE_ATTRNAME = "min";
    private const string MAXVALUE_ATTRNAME = "max";

    private int m_minValue;
    private int m_maxValue;
    private IIssueInfo? m_minValueValidationStatus;
    private IIssueInfo? m_maxValueValidationStatus;
  }

}
