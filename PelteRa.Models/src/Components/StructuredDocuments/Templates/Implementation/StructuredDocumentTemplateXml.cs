/*
 * Holds the names used by the structured-document template file format: the file extension, the
 * tags for the root, configuration and item elements, and the attribute names for the scheme
 * version, name and description. The scheme version itself is kept as an integer constant.
 */
namespace PelteRa.Models.Components.StructuredDocuments.Templates.Implementation
{
    internal static class StructuredDocumentTemplateXml
    {
        internal const string FILE_EXTENSION = ".strdoctemplate";

        internal const string ROOT_TAGNAME = "StructuredDocumentTemplate";
        internal const string CONFIGURATION_TAGNAME = "Configuration";
        internal const string ITEM_TAGNAME = "Item";

        internal const string SCHEME_VERSION_ATTRNAME = "scheme-version";
        internal const string NAME_ATTRNAME = "name";
        internal const string DESCRIPTION_ATTRNAME = "description";

        // Scheme: 1
        internal const int SCHEME_VERSION = 1;
    }
}
