using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using PelteRa.Models.Components.StructuredDocuments.Items;

namespace PelteRa.Models.Components.StructuredDocuments
{
    /// <summary>
    /// Computes heading numbers (1, 1.1, 2.1.3, ...) from the heading items in document order; the
    /// heading level decides what nests where. After a skipped level, a heading is numbered directly
    /// below the deepest open heading.
    /// </summary>
    public static class StructuredDocumentOutline
    {
        private const int MIN_LEVEL = 1;
        private const int MAX_LEVEL = 9;

        /// <summary>Heading number per heading item (items without a number are absent from the map).</summary>
        public static IReadOnlyDictionary<IStructuredDocumentItem, string> ComputeNumbers(IStructuredDocument document)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));

            return ComputeNumbers(document.Items);
        }

        /// <summary>Heading number per heading item, given the items in document order.</summary>
        public static IReadOnlyDictionary<IStructuredDocumentItem, string> ComputeNumbers(
            IEnumerable<IStructuredDocumentItem> items)
        {
            if (items == null) throw new ArgumentNullException(nameof(items));

            Dictionary<IStructuredDocumentItem, string> result = [];

            List<int> levels = [];          // heading levels along the current path (strictly increasing)
            // Counters are indexed by depth, not by heading level, because a skipped level does
            // not leave an unused slot.
            int[] counters = new int[MAX_LEVEL];

            foreach (IStructuredDocumentItem item in items)
            {
                if (!item.IsHeadingItem())
                {
                    continue;
                }

                // Levels outside 1..9 are clamped rather than rejected; a level of 0 is treated as
                // 1 and a level of 12 as 9.
                int level = Clamp(item.Level);

                // Close levels deeper than this heading's level.
                while (levels.Count > 0 && levels[^1] > level)
                {
                    levels.RemoveAt(levels.Count - 1);
                }

                // Depth of the combined number: the depth of an open heading at the same level, or
                // directly below the deepest open heading (e.g. "1 / 1.2 / H4 → 1.2.1").
                int depth = levels.Count > 0 && levels[levels.Count - 1] == level ? levels.Count : Math.Min(levels.Count + 1, MAX_LEVEL);

                // Trims the path to depth - 1 entries so this heading takes the slot at index
                // depth - 1; a skipped level ends up adjacent to its parent, which keeps the list
                // strictly increasing.
                levels.RemoveRange(depth - 1, levels.Count - (depth - 1));
                levels.Add(level);

                counters[depth - 1]++;
                // Deeper counters are reset so the next child of this heading starts again at 1
                // and does not continue an older sibling's count.
                for (int i = depth; i < MAX_LEVEL; i++)   // reset deeper counters
                {
                    counters[i] = 0;
                }

                result[item] = Format(counters, depth);
            }

            return result;
        }

        /// <summary>The number of a single heading item, or <c>null</c> when it is not a heading in the document.</summary>
        public static string? NumberOf(IStructuredDocument document, IStructuredDocumentItem item)
        {
            // The whole outline is recomputed on every call, so numbering many items this way
            // costs one full pass per item.
            return ComputeNumbers(document).TryGetValue(item, out string? number) ? number : null;
        }

        private static string Format(IReadOnlyList<int> counters, int depth)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < depth; i++)
            {
                if (i > 0)
                {
                    builder.Append('.');
                }
                builder.Append(counters[i].ToString(CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }

        private static int Clamp(int level)
        {
            return level < MIN_LEVEL ? MIN_LEVEL : level > MAX_LEVEL ? MAX_LEVEL : level;
        }
    }
}
