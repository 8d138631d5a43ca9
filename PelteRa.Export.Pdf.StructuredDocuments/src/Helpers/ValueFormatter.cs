/*
 * Turns attribute values into cell text and chooses a paragraph alignment for each datatype. Text
 * dispatches on the value's runtime type; computed values are evaluated against their own item
 * through ItemComputedValueSource, which indexes that item's values by name and reports each one
 * as numeric, computed or non-numeric. IsSymbolText lets callers recognise the tick and cross that
 * Text returns, and ChoiceNames supplies the choice list that Alignment needs for Selection
 * columns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MigraDocCore.DocumentObjectModel;
using PelteRa.Models.Common.Attributes.Computed;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Components.StructuredDocuments.Items;

namespace PelteRa.Export.Pdf.StructuredDocuments.Helpers
{
    // Shared value formatting for table cells: attribute values become short
    // strings, booleans become ✔/✖ set in the Segoe UI Symbol font.
    internal static class ValueFormatter
    {
        public const string TICK = "✔";
        public const string CROSS = "✖";
        public const string SYMBOL_FONT = "Segoe UI Symbol";
        /// <summary>
        /// A Selection column is centered only if every available choice name has at most 12
        /// characters.
        /// </summary>
        private const int SHORT_CHOICE = 12;

        public static string Text(IAttributeValue value, IStructuredDocumentItem item)
        {
            // The first matching case wins, so a value implementing several of these interfaces
            // takes the earliest one.
            switch (value)
            {
                case IIntegerAttributeValue integer:
                    // Numbers use the current culture, so the decimal separator follows the
                    // machine's settings.
                    return integer.Value.ToString(CultureInfo.CurrentCulture);
                case IRealAttributeValue real:
                    return real.Value.ToString(CultureInfo.CurrentCulture);
                case IComputedAttributeValue computed:
                    ComputedExpressionResult result = ComputedAttributeEvaluator.Evaluate(
                        computed.Expression, computed.Name, new ItemComputedValueSource(item));
                    // G6 keeps six significant digits, so 3.14159265 becomes "3.14159"; a failed
                    // evaluation leaves the cell blank.
                    return result.IsSuccess ? result.Value.ToString("G6", CultureInfo.CurrentCulture) : string.Empty;
                case IPlainTextAttributeValue plain:
                    return plain.Value ?? string.Empty;
                case ISelectionAttributeValue selection:
                    // Selected choices are joined with ", "; no selection gives an empty string.
                    return string.Join(", ", selection.Value.SelectedChoices.Select(c => c.Name));
                case IBooleanAttributeValue boolean:
                    return boolean.Value ? TICK : CROSS;
                case IDateTimeAttributeValue date:
                    return DateTimeAttributeFormat.DisplayShort(date.Value);
                default:
                    return string.Empty;
            }
        }

        // Whether a formatted text run must be set in the symbol font (the tick /
        // cross glyphs are missing from some fonts).
        public static bool IsSymbolText(string text) => text == TICK || text == CROSS;

        // Numbers and dates align right, booleans and selections with only short
        // choices are centered, everything else aligns left.
        public static ParagraphAlignment Alignment(EAttributeDataType datatype, IEnumerable<string> selectionChoices = null)
        {
            switch (datatype)
            {
                case EAttributeDataType.Integer:
                case EAttributeDataType.Real:
                case EAttributeDataType.DateTime:
                    return ParagraphAlignment.Right;
                case EAttributeDataType.Boolean:
                    return ParagraphAlignment.Center;
                case EAttributeDataType.Selection:
                    // All() is true for an empty list, so a Selection with no choices is centered.
                    return selectionChoices != null && selectionChoices.All(c => c.Length <= SHORT_CHOICE)
                        ? ParagraphAlignment.Center
                        : ParagraphAlignment.Left;
                default:
                    return ParagraphAlignment.Left;
            }
        }

        // Whether a text is empty or holds only a dash placeholder.
        public static bool IsEmptyText(string text)
        {
            string trimmed = text.Trim();
            // Both the em dash and the hyphen count as placeholders.
            return trimmed.Length == 0 || trimmed == "—" || trimmed == "-";
        }

        // Available choice names of a Selection attribute on the item, or none.
        public static IEnumerable<string> ChoiceNames(IStructuredDocumentItem item, string attributeName)
        {
            if (item.AttributeValues.FirstOrDefault(av => av.Name == attributeName)
                    is ISelectionAttributeValue selection)
            {
                // Returns the choices the attribute defines, not the ones selected on this item.
                return selection.Definition.DatatypeConfig.AvailableChoices.Select(c => c.Name);
            }
            // An empty list rather than null, so Alignment centers such a column.
            return Array.Empty<string>();
        }

        private sealed class ItemComputedValueSource : IComputedValueSource
        {
            private readonly Dictionary<string, IAttributeValue> m_valuesByName;

            public ItemComputedValueSource(IStructuredDocumentItem item)
            {
                // Names match without regard to case; when two values differ only by case, the
                // later one wins.
                m_valuesByName = new Dictionary<string, IAttributeValue>(StringComparer.OrdinalIgnoreCase);
                foreach (IAttributeValue value in item.AttributeValues)
                {
                    m_valuesByName[value.Name] = value;
                }
            }

            public ComputedAttributeInfo? Find(string name)
            {
                // Unknown names give null rather than a value.
                if (!m_valuesByName.TryGetValue(name, out IAttributeValue value))
                {
                    return null;
                }

                switch (value)
                {
                    case IComputedAttributeValue computed:
                        return ComputedAttributeInfo.Computed(computed.Expression);
                    case IRealAttributeValue real:
                        return ComputedAttributeInfo.Numeric(real.Value);
                    case IIntegerAttributeValue integer:
                        return ComputedAttributeInfo.Numeric(integer.Value);
                    case IPlainTextAttributeValue plain:
                        // Plain text that parses as a number counts as numeric; otherwise the
                        // original text is reported as non-numeric.
                        return SiNumberParser.TryParse(plain.Value, out double number)
                            ? ComputedAttributeInfo.Numeric(number)
                            : ComputedAttributeInfo.NonNumeric(plain.Value);
                    // Other value types have no numeric form.
                    default:
                        return ComputedAttributeInfo.NonNumeric(null);
                }
            }
        }
    }
}
