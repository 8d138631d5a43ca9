/*
 * A tabular view configuration that also has a settable name, description and IsDefault flag.
 */
using PelteRa.Models.Common.Naming;

namespace PelteRa.Models.Components.StructuredDocuments.Views
{
    public interface IStructuredDocumentTabularViewNamedConfiguration : IStructuredDocumentTabularViewConfiguration, INamedObjectWithDescriptionRW
    {
        bool IsDefault { get; set; }
    }
}
