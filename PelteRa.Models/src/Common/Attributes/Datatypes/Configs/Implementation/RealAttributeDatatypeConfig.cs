/*
 * Holds the inclusive minimum and maximum bounds of a real-valued attribute, stores them as
 * optional XML attributes, and warns about values outside them. A change to either bound raises
 * notifications for that bound and for HasDefaultValues. It then re-evaluates both status
 * properties, since an inverted pair flags both sides. The defaults are the extreme finite doubles
 * rather than infinities.
 */
using System;
using System.Xml.Linq;

using PelteRa.Models.I18N;
using PelteRa.Models.Issues;

using Utilities.DotNet.XML;


namespace PelteRa.Models.Common.Attributes.Datatypes.Configs.Implementation
{

  internal sealed class RealAttributeDatatypeConfig : AttributeDatatypeConfig<double>, IRealAttributeDatatypeConfig
  {
    public override EAttributeDataType Type => EAttributeDataType.Real;

    /// <summary>
    /// Equals is used here and in SaveTo; for these finite defaults it gives the same result as ==.
    /// </summary>
    public override bool HasDefaultValues => MinValue.Equals(double.MinValue) && MaxValue.Equals(double.MaxValue);
    public double MinValue
    {
      get => m_minValue;
      set
      {
        if (m_minValue == value)
          return;

        SetProperty(ref m_minValue, value);
        OnPropertyChanged(nameof(HasDefaultValues));
        // Both statuses are refreshed, since each depends on the other bound as well.
        OnMinValueChanged();
      }
    }

    public double MaxValue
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

    public override IIssueInfo? ValidateValue(double value)
    {
      // The bounds are inclusive: with MinValue 0.5 and MaxValue 2.0, both 0.5 and 2.0 pass, while
      // 0.4 returns the below-minimum warning. A NaN value fails both comparisons and returns
      // null.
      if (value < MinValue)
        return new Issues.Implementation.IssueInfo(EIssueSeverity.Warning, LibraryLocalizer.Localize($"The value is below the minimum allowed value ({MinValue})"));
      else if (value > MaxValue)
        return new Issues.Implementation.IssueInfo(EIssueSeverity.Warning, LibraryLocalizer.Localize($"The value is above the maximum allowed value ({MaxValue})"));

      return null;
    }


    internal RealAttributeDatatypeConfig()
    {
      // The fields start at 0, so both assignments run the setters and leave both statuses null.
      MinValue = double.MinValue;
      MaxValue = double.MaxValue;
    }

    internal RealAttributeDatatypeConfig(XElement sourceElement)
    {
      MinValue = sourceElement.OptionalAttributeDouble(MINVALUE_ATTRNAME, double.MinValue);
      MaxValue = sourceElement.OptionalAttributeDouble(MAXVALUE_ATTRNAME, double.MaxValue);

      // If both stored bounds read as 0, neither setter gets past its early return, so these calls
      // still compute the statuses after loading.
      ValidateMinValue();
      ValidateMaxValue();
    }


    internal override void SaveTo(XElement targetElement)
    {
      // A bound equal to its default is not written, and a missing attribute reads back as that
      // default.
      if (!MinValue.Equals(double.MinValue))
        targetElement.SetAttributeValue(MINVALUE_ATTRNAME, MinValue);

      if (!MaxValue.Equals(double.MaxValue))
        targetElement.SetAttributeValue(MAXVALUE_ATTRNAME, MaxValue);
    }

    /// <summary>
    /// With MinValue 5 and MaxValue 3, this method and ValidateMaxValue each set a warning. Raising
    /// MaxValue to 5 clears both, since equal bounds are allowed.
    /// </summary>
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

    private double m_minValue;
    private double m_maxValue;
    private IIssueInfo? m_minValueValidationStatus;
    private IIssueInfo? m_maxValueValidationStatus;
  }

}
