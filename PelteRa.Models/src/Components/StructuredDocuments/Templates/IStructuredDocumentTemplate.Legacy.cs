/*
 * Describes a structured-document template by its name, its description and its origin.
 */
namespace PelteRa.Models.Components.StructuredDocuments.Templates
{
    public interface IStructuredDocumentTemplate
    {
        string Name { get; }

        string Description { get; }

        EStructuredDocumentTemplateOrigin Origin { get; }
    }
}
