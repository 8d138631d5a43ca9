using System.Collections.Generic;
using PelteRa.Models.Projects;
using Utilities.DotNet.Services;

namespace PelteRa.Models.Components.StructuredDocuments.Templates
{
    /// <summary>
    /// Resolves the available structured document templates for a project.
    /// </summary>
    public interface IStructuredDocumentTemplateResolver : IGlobalService
    {
        /// <summary>
        /// Resolves all available templates for a project in a fixed first-come-first-served order:
        /// Built-in > Project-local > User.
        /// </summary>
        IReadOnlyList<IStructuredDocumentTemplate> ResolveTemplates(IProject project);
    }
}
