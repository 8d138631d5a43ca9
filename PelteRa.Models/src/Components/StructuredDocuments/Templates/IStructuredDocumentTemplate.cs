using PelteRa.Models.Common.Documents;

namespace PelteRa.Models.Components.StructuredDocuments.Templates
{
    /// <summary>
    /// A template a new structured document can be created from.
    /// </summary>
    public interface IStructuredDocumentTemplate
    {
        /// <summary>
        /// The unique(ish, case-insensitive) name of the template. Unique among a single project's
        /// resolved set - first-come-first-served across sources (built-in > project-local > user).
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Optional user-facing description of the template. May be null or empty.
        /// </summary>
        string? Description { get; }

        /// <summary>
        /// Where the template was discovered from.
        /// </summary>
        EStructuredDocumentTemplateOrigin Origin { get; }
    }
}
