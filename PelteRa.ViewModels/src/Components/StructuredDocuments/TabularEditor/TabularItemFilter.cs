using System;
using System.Collections.Generic;
using System.Linq;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor
{
    /// <summary>
    /// Pure filter predicate for the tabular editor's column-level dynamic filter.
    /// </summary>
    public static class TabularItemFilter
    {
        /// <summary>
        /// Case-insensitive contains check using current-culture semantics.
        /// An empty term always matches.
        /// </summary>
        public static bool ContainsText(string? text, string? term)
        {
            // A null or empty term is treated as "no filter", so clearing a filter box shows every
            // row.
            if (string.IsNullOrEmpty(term))
            {
                return true;
            }

            // A null cell text never matches a non-empty term. Culture-aware comparison can differ
            // from ordinal matching for some scripts.
            return text != null && text.Contains(term, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Free text matches if it appears in any attribute property; if
        /// <paramref name="freeText"/> is empty, the free-text clause passes
        /// trivially. The column text must also contain <paramref name="columnTerm"/>;
        /// an empty column term passes trivially.
        /// </summary>
        /// <param name="attributeTexts">All attribute-property texts for the
        /// element under test.</param>
        /// <param name="freeText">The filter's free-text predicate.</param>
        /// <param name="columnText">The text of the column this element is scored against.</param>
        /// <param name="columnTerm">The column filter content.</param>
        public static bool Passes(
            IEnumerable<string?> attributeTexts,
            string? freeText,
            string? columnText,
            string? columnTerm)
        {
            // Short-circuits so attribute texts are not enumerated at all when there is no free
            // text.
            bool freePass = string.IsNullOrEmpty(freeText)
                || attributeTexts.Any(text => ContainsText(text, freeText));

            bool columnPass = ContainsText(columnText, columnTerm);

            // Both clauses must hold; free text can match any attribute, while the column term
            // only checks this column's text.
            return freePass && columnPass;
        }
    }
}
