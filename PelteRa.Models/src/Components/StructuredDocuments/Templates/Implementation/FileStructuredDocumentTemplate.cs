using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using PelteRa.Models.Components.StructuredDocuments.Implementation;
using PelteRa.Models.Components.StructuredDocuments.Items.Implementation;

namespace PelteRa.Models.Components.StructuredDocuments.Templates.Implementation
{
    /// <summary>
    /// A structured-document template stored as a <c>.strdoctemplate</c> XML file - either in the
    /// project (<c>&lt;Project root&gt;/.templates/</c>) or in the per-user AppData folder.
    /// </summary>
    /// <remarks>
    /// The file is re-read on every load, so the latest content is always used.
    /// </remarks>
    internal sealed class FileStructuredDocumentTemplate : StructuredDocumentTemplateBase
    {
        private const string CONFIGURATION_TAGNAME = "Configuration";
        private const string ITEM_TAGNAME = "Item";
        private const string NAME_ATTRNAME = "name";
        private const string DESCRIPTION_ATTRNAME = "description";

        private readonly string m_path;
        private IReadOnlyList<XElement>? m_pendingItemElements;

        /// <summary>
        /// Reads the header information (name, description) from the template file.
        /// </summary>
        /// <param name="path">Full path of the <c>.strdoctemplate</c> file.</param>
        /// <param name="origin">Where the file was discovered (project vs. user).</param>
        internal FileStructuredDocumentTemplate(string path, EStructuredDocumentTemplateOrigin origin)
            : base(ReadName(path), ReadDescription(path), origin)
        {
            m_path = path;
        }

        /// <summary>
        /// Loads and renders the template into a ready-to-use structured document configuration.
        /// </summary>
        /// <returns>The rendered document configuration.</returns>
        internal override StructuredDocumentConfig LoadConfig()
        {
            // The file is read again on every call, so edits made after resolution are picked up.
            var root = XElement.Load(m_path);
            // Ids are regenerated before anything is parsed, so two documents created from the
            // same template do not share ids.
            StructuredDocumentHelper.RegenerateIds(root);

            var configElement = root.Element(CONFIGURATION_TAGNAME);
            if (configElement is null)
                throw new InvalidDataException($"Template '{m_path}' has no '{CONFIGURATION_TAGNAME}' element.");

            // Keep the item elements until the document has been created.
            m_pendingItemElements = root.Elements(ITEM_TAGNAME).ToList();

            return StructuredDocumentConfig.LoadFrom(configElement);
        }

        /// <summary>
        /// Adds the pre-rendered item elements to the freshly-built document. Must be called right
        /// after <see cref="LoadConfig"/> - the items reference the document's configuration.
        /// </summary>
        internal override void AddSeedItems(StructuredDocument document)
        {
            // Each LoadConfig call replaces the pending elements, so a second LoadConfig before
            // seeding makes the seed items follow the newest read.
            if (m_pendingItemElements is null)
                throw new System.InvalidOperationException("AddSeedItems called before LoadConfig.");

            foreach (var itemElement in m_pendingItemElements)
            {
                // Item types are resolved against the document's configuration, so a template item
                // with a type the configuration lacks throws XmlFileProcessingException.
                document.AddItem(StructuredDocumentItem.LoadFrom(itemElement, document));
            }
        }

        // --- Header helpers (read before any config exists) ---

        private static string ReadName(string path)
            => (string?)XElement.Load(path).Attribute(NAME_ATTRNAME)
               ?? Path.GetFileNameWithoutExtension(path);

        /// <summary>
        /// The file is loaded once for the name and again for the description; a malformed file
        /// throws from the constructor, before the template is added.
        /// </summary>
        private static string? ReadDescription(string path)
            => (string?)XElement.Load(path).Attribute(DESCRIPTION_ATTRNAME);
    }
}
