/*
 * Declares formatting for one level: a read-only Guid and level number, plus nullable font size,
 * bold, italic, underline, colour string and spacing before and after, so each setting can stay
 * unset.
 */
namespace PelteRa.Models.Components.StructuredDocuments
{
    public interface IStructuredDocumentLevelStyle
    {
        Guid UniqueId { get; }

        /// <summary>
        /// Heading level this style row defines (e.g. 1..6).
        /// </summary>
        int Level { get; }

        double? FontSize { get; set; }

        bool? Bold { get; set; }

        bool? Italic { get; set; }

        bool? Underline { get; set; }

        string? Color { get; set; }

        double? SpacingBefore { get; set; }

        double? SpacingAfter { get; set; }
    }
}
