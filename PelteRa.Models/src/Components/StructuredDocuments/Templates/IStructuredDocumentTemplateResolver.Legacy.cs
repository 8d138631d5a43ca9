/*
 * Produces a read-only list of structured-document templates for a given project.
 */
using PelteRa.Models.Projects;

namespace PelteRa.Models.Components.StructuredDocuments.Templates
{
    public interface IStructuredDocumentTemplateResolver
    {
        IReadOnlyList<IStructuredDocumentTemplate> ResolveTemplates(IProject project);
    }
}
