namespace PelteRa.Models.Common.Attributes.Computed
{
  /// <summary>
  /// The evaluation-relevant view of an attribute, exposed by an <see cref="IComputedValueSource"/> so expressions can reference other attributes.
  /// </summary>
  public readonly struct ComputedAttributeInfo
  {
    /// <summary>Whether the attribute is itself computed ('=' prefix).</summary>
    public bool IsComputed { get; }

    /// <summary>The attribute's expression (without its '=' prefix), when <see cref="IsComputed"/> is true; The empty string otherwise.</summary>
    public string Expression { get; }

    /// <summary>The attribute's numeric value, when the attribute is not computed and its stored value is numeric.</summary>
    public double? NumericValue { get; }

    /// <summary>The attribute's raw stored value, when the attribute is not computed and its stored value is non-numeric.</summary>
    public string? RawText { get; }

    /// <summary>
    /// A null value produces a plain, non-computed attribute that the evaluator reports as not a
    /// number, without raw text.
    /// </summary>
    public static ComputedAttributeInfo Numeric(double? value)
    {
      return new ComputedAttributeInfo(isComputed: false, string.Empty, value, rawText: null);
    }

    public static ComputedAttributeInfo NonNumeric(string? rawText)
    {
      return new ComputedAttributeInfo(isComputed: false, string.Empty, numericValue: null, rawText);
    }

    public static ComputedAttributeInfo Computed(string? expression)
    {
      // A null expression becomes empty, so parsing it decides the result rather than a null
      // reference.
      return new ComputedAttributeInfo(isComputed: true, expression ?? string.Empty, numericValue: null, rawText: null);
    }

    private ComputedAttributeInfo(bool isComputed, string expression, double? numericValue, string? rawText)
    {
      IsComputed = isComputed;
      Expression = expression;
      NumericValue = numericValue;
      RawText = rawText;
    }
  }

}
