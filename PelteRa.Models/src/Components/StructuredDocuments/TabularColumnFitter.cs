using System;
using System.Collections.Generic;
using System.Linq;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Components.StructuredDocuments.Items;
using PelteRa.Models.Components.StructuredDocuments.Views;

namespace PelteRa.Models.Components.StructuredDocuments
{
    /// <summary>
    /// Text->width estimation for tabular grid columns: every column gets the width its header and
    /// its longest value need (clamped), stored in the column's <c>ColumnWidth</c>.
    /// </summary>
    public static class TabularColumnFitter
    {
        /// <summary>Estimated width of one character (pixels).</summary>
        public const double CHARACTER_WIDTH = 7.4399999999999995;
        /// <summary>Horizontal padding of a grid cell, left + right (pixels).</summary>
        public const double CELL_PADDING = 18;
        /// <summary>
        /// Lower bound of a fitted column width (pixels).
        /// </summary>
        public const double MINIMUM_WIDTH = 45;
        /// <summary>Upper bound of a fitted column width (pixels).</summary>
        public const double MAXIMUM_WIDTH = 420;

        /// <summary>
        /// Re-computes the <c>ColumnWidth</c> of every column of every tabular view from the header
        /// text and the longest display value (plain text by its longest line) currently among the
        /// document's items. Columns without any value of that name, and rich-text columns, keep
        /// their configured width.
        /// </summary>
        public static void FitToContent(IStructuredDocument document)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));

            IReadOnlyCollection<IStructuredDocumentItem> items = document.Items;
            // With no items there is nothing to measure, so every configured width stays as it is.
            if (items.Count == 0)
            {
                return;
            }

            foreach (IStructuredDocumentTabularViewNamedConfiguration view in document.Configuration.TabularViewConfigurations)
            {
                foreach (IStructuredDocumentTabularViewAttributeConfiguration column in view.AttributeConfigurations)
                {
                    // A null result means either no item has a value with that name or the column
                    // is rich text; in both cases the stored width is left untouched.
                    if (Measure(items, column.Name) is int longestValue)
                    {
                        column.ColumnWidth = WidthFor(column.Name, longestValue);
                    }
                }
            }
        }

        /// <summary>Width for a column whose header is <paramref name="header"/> and whose longest value is <paramref name="longestValue"/> characters.</summary>
        public static double WidthFor(string header, int longestValue)
        {
            // The header counts as well, so a short value under a long header still shows the
            // whole header. For example, 10 characters give 10 * 7.44 + 18 = 92.4, and 60
            // characters give 464.4, which is clamped to 420.
            double needed = Math.Max(longestValue, (header ?? string.Empty).Length) * CHARACTER_WIDTH + CELL_PADDING;
            return Math.Clamp(needed, MINIMUM_WIDTH, MAXIMUM_WIDTH);
        }

        private static int? Measure(IReadOnlyCollection<IStructuredDocumentItem> items, string name)
        {
            int longest = 0;
            bool any = false;

            foreach (IStructuredDocumentItem item in items)
            {
                // Only the first value with a matching name on each item is measured.
                IAttributeValue? value = item.AttributeValues.FirstOrDefault(av => av.Name == name);
                if (value == null)
                {
                    continue;
                }

                if (value.Definition.Type == EAttributeDataType.RichText)
                {
                    // A single rich-text value excludes the whole column, even when other items
                    // carry measurable values under the same name.
                    return null;
                }

                any = true;
                longest = Math.Max(longest, DisplayLength(value));
            }

            return any ? longest : null;
        }

        private static int DisplayLength(IAttributeValue value)
        {
            return value switch
            {
                IPlainTextAttributeValue plainText => LongestLine(plainText.Value),
                ISelectionAttributeValue selection => selection.Value.AvailableChoices.Select(c => (c.Name ?? string.Empty).Length).DefaultIfEmpty(0).Max(),
                IBooleanAttributeValue => 0,
                IDateTimeAttributeValue dateTime => dateTime.Value.ToString(System.Globalization.CultureInfo.CurrentCulture).Length,
                IIntegerAttributeValue integer => integer.Value.ToString(System.Globalization.CultureInfo.CurrentCulture).Length,
                IRealAttributeValue real => real.Value.ToString(System.Globalization.CultureInfo.CurrentCulture).Length,
                IComputedAttributeValue computed => computed.Value.ToString(System.Globalization.CultureInfo.CurrentCulture).Length,
                _ => 0 // rich text never measured
            };
        }

        private static int LongestLine(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }

            int longest = 0;
            int start = 0;
            // The loop runs to text.Length inclusive so the last line is measured without needing
            // a trailing newline. A "\r\n" pair produces an empty line between its two characters,
            // and that does no harm.
            for (int i = 0; i <= text.Length; i++)
            {
                if (i == text.Length || text[i] == '\n' || text[i] == '\r')
                {
                    longest = Math.Max(longest, i - start);
                    start = i + 1;
                }
            }
            return longest;
        }
    }
}
