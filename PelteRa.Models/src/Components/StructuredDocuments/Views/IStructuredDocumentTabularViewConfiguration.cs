/*
 * A tabular view layout that holds its column configurations in an observable read-only list. A
 * column is created from a name and a width, with or without an attribute definition id, then
 * added or removed.
 */
using Utilities.DotNet.Collections.Observables;

namespace PelteRa.Models.Components.StructuredDocuments.Views
{
    public interface IStructuredDocumentTabularViewConfiguration
    {
        Guid UniqueId { get; }


        IObservableReadOnlyList<IStructuredDocumentTabularViewAttributeConfiguration> AttributeConfigurations { get; }


        IStructuredDocumentTabularViewAttributeConfiguration CreateAttributeConfiguration(string name, double columnWidth);

        /// <summary>
        /// The id is nullable, so a column can be created without any attribute definition
        /// attached.
        /// </summary>
        IStructuredDocumentTabularViewAttributeConfiguration CreateAttributeConfiguration(string name, double columnWidth, Guid? attributeDefinitionId);

        void AddAttributeConfiguration(IStructuredDocumentTabularViewAttributeConfiguration attribute);

        void RemoveAttributeConfiguration(IStructuredDocumentTabularViewAttributeConfiguration attribute);
    }
}
