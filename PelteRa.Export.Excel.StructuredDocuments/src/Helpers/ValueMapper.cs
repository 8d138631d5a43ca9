/*
 * Converts one attribute value of a structured document item into a typed Excel cell value by
 * switching on the value's interface type. A computed value is evaluated against a lookup built
 * from all attribute values of the same item, so it can refer to sibling attributes by name. Any
 * unmatched kind, an unset date or a failed evaluation gives XlsxValue.Empty.
 */
using System;
using System.Linq;
using PelteRa.Models.Common.Attributes.Computed;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Common.RichText;
using PelteRa.Models.Components.StructuredDocuments.Items;

namespace PelteRa.Export.Excel.StructuredDocuments.Helpers
{
  internal static class ValueMapper
  {
    /// <summary>
    /// The computed arm's when clause runs the evaluation, and only a successful result becomes a
    /// number; otherwise matching falls through to the discard arm. Selected choice names are
    /// joined with ", ", so choices A and B give "A, B".
    /// </summary>
    public static XlsxValue Map(IAttributeValue value, IStructuredDocumentItem item) => value switch
    {
      IPlainTextAttributeValue plainText
        => XlsxValue.FromText(plainText.Value),
      IRichTextAttributeValue richText
        => XlsxValue.FromText(RichTextPlainText.GetText(richText.Value)),
      IIntegerAttributeValue integer
        => XlsxValue.FromNumber(integer.Value),
      IRealAttributeValue real
        => XlsxValue.FromNumber(real.Value),
      IBooleanAttributeValue boolean
        => XlsxValue.FromBoolean(boolean.Value),
      IDateTimeAttributeValue dateTime
        => DateTimeAttributeFormat.IsSet(dateTime.Value) ? XlsxValue.FromDate(dateTime.Value) : XlsxValue.Empty,
      ISelectionAttributeValue selection
        => XlsxValue.FromText(string.Join(", ", selection.Value.SelectedChoices.Select(c => c.Name))),
      IComputedAttributeValue computed
        when ComputedAttributeEvaluator.Evaluate(computed.Expression, computed.Name, new ItemComputedValueSource(item)) is var result
        && result.IsSuccess
        => XlsxValue.FromNumber(result.Value),
      _ => XlsxValue.Empty,
    };

    /// <summary>
    /// Lets the evaluator look up the attributes of one item by name, ignoring case.
    /// </summary>
    private sealed class ItemComputedValueSource : IComputedValueSource
    {
      private readonly System.Collections.Generic.Dictionary<string, IAttributeValue> m_valuesByName;

      public ItemComputedValueSource(IStructuredDocumentItem item)
      {
        m_valuesByName = new System.Collections.Generic.Dictionary<string, IAttributeValue>(
          System.StringComparer.OrdinalIgnoreCase);

        foreach (IAttributeValue value in item.AttributeValues)
        {
          // The indexer is used instead of Add, so a later attribute whose name repeats an earlier
          // one, ignoring case, replaces it rather than throwing.
          m_valuesByName[value.Name] = value;
        }
      }

      /// <summary>
      /// Returns null for unknown names; plain text that SiNumberParser accepts counts as numeric,
      /// and other text as non-numeric.
      /// </summary>
      public ComputedAttributeInfo? Find(string name)
      {
        if (!m_valuesByName.TryGetValue(name, out IAttributeValue value))
        {
          return null;
        }

        return value switch
        {
          IComputedAttributeValue computed => ComputedAttributeInfo.Computed(computed.Expression),
          IRealAttributeValue real => ComputedAttributeInfo.Numeric(real.Value),
          IIntegerAttributeValue integer => ComputedAttributeInfo.Numeric(integer.Value),
          IPlainTextAttributeValue text
            when SiNumberParser.TryParse(text.Value, out double number)
            => ComputedAttributeInfo.Numeric(number),
          IPlainTextAttributeValue text => ComputedAttributeInfo.NonNumeric(text.Value),
          _ => ComputedAttributeInfo.NonNumeric(null),
        };
      }
    }
  }
}
