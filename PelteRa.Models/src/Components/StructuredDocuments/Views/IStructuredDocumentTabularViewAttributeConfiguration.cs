/*
 * One column of a tabular view: a fixed Guid, a settable name and width, and an optional attribute
 * definition Guid.
 */
using PelteRa.Models.Common.Attributes.Definitions;

namespace PelteRa.Models.Components.StructuredDocuments.Views
{
    public interface IStructuredDocumentTabularViewAttributeConfiguration
    {
        Guid UniqueId { get; }

        string Name { get; set; }

        double ColumnWidth { get; set; }

        Guid? AttributeDefinitionId { get; set; }
    }
}
