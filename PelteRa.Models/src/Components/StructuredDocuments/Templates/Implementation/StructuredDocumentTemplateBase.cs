using PelteRa.Models.Components.StructuredDocuments.Implementation;

namespace PelteRa.Models.Components.StructuredDocuments.Templates.Implementation
{
    /// <summary>
    /// Base class for <see cref="IStructuredDocumentTemplate"/> implementations.
    /// </summary>
    internal abstract class StructuredDocumentTemplateBase : IStructuredDocumentTemplate
    {
        /// <summary>
        /// Name, description and origin are fixed at construction and cannot change afterwards.
        /// </summary>
        protected StructuredDocumentTemplateBase(string name, string? description, EStructuredDocumentTemplateOrigin origin)
        {
            Name = name;
            Description = description;
            Origin = origin;
        }

        /// <summary>
        /// Loads (and in the file-based case renders) the template into a ready-to-use document
        /// configuration. Must be followed by a call to <see cref="AddSeedItems"/> once a
        /// <see cref="StructuredDocument"/> has been constructed over the returned configuration.
        /// </summary>
        internal abstract StructuredDocumentConfig LoadConfig();

        /// <summary>
        /// Materializes the rendered item structure into the freshly-built document.
        /// </summary>
        internal abstract void AddSeedItems(StructuredDocument document);

        /// <inheritdoc />
        public string Name { get; }

        /// <inheritdoc />
        public string? Description { get; }

        /// <inheritdoc />
        public EStructuredDocumentTemplateOrigin Origin { get; }
    }
}
