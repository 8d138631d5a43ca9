namespace PelteRa.Models.Components.StructuredDocuments.Templates
{
    /// <summary>
    /// Where a template came from.
    /// </summary>
    public enum EStructuredDocumentTemplateOrigin
    {
        /// <summary>
        /// Template shipped with the application.
        /// </summary>
        BuiltIn,

        /// <summary>
        /// Template shipped with the currently active project.
        /// </summary>
        Project,

        /// <summary>
        /// Template provided by the user (e.g. a file picked from disk).
        /// </summary>
        User,
    }
}
