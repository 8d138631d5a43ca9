using System;
using System.Linq;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Values;

namespace PelteRa.Models.Components.StructuredDocuments.Items
{
    /// <summary>
    /// Convenience helpers for document items.
    /// </summary>
    public static class StructuredDocumentItemExtensions
    {
        private const string TYPE_ATTRIBUTE = "Type";
        private const string TITLE_NAME = "Title";
        private const string HEADING_NAME = "Heading";

        /// <summary>
        /// Determines whether this document item represents a heading, either through
        /// a custom <see cref="IStructuredDocumentItemType.IsHeader"/> flag or through the built-in
        /// 'Title'/'Heading' headings.
        /// </summary>
        public static bool IsHeadingItem(this IStructuredDocumentItem item)
        {
            // The type's IsHeader flag is checked first; the name checks below are a fallback for
            // types without it.
            if (item.Type?.IsHeader == true)
                return true;

            // An item whose Type is null skips the name check and falls through to the attribute
            // check.
            if (item.Type != null && IsHeadingName(item.Type.Name))
                return true;

            // A 'Type' attribute that is missing or is not a selection means the item is not a
            // heading.
            if (item.AttributeValues.FirstOrDefault(av => av.Name == TYPE_ATTRIBUTE) is not ISelectionAttributeValue typeAttributeValue)
                return false;

            // The item is a heading if any selected choice is named 'Title' or 'Heading', in any
            // case.
            return typeAttributeValue.Value.SelectedChoices.Any(choice => IsHeadingName(choice.Name));
        }

        /// <summary>
        /// Determines whether this document item represents the built-in 'Title' heading.
        /// </summary>
        public static bool IsTitleItem(this IStructuredDocumentItem item)
        {
            // Unlike IsHeadingItem, this check ignores the IsHeader flag and matches only the name
            // 'Title'.
            if (string.Equals(item.Type?.Name, TITLE_NAME, StringComparison.OrdinalIgnoreCase))
                return true;

            if (item.AttributeValues.FirstOrDefault(av => av.Name == TYPE_ATTRIBUTE) is not ISelectionAttributeValue typeAttributeValue)
                return false;

            return typeAttributeValue.Value.SelectedChoices.Any(choice => string.Equals(choice.Name, TITLE_NAME, StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsHeadingName(string name)
            => string.Equals(name, TITLE_NAME, StringComparison.OrdinalIgnoreCase)
               || string.Equals(name, HEADING_NAME, StringComparison.OrdinalIgnoreCase);
    }
}
