/*
 * Declares the configuration of a structured document. On top of the document configuration, it
 * holds shared attribute datatypes, item types and named tabular view configurations as observable
 * collections, plus one default tabular view configuration. Item types and named view
 * configurations are created first, then added or removed, and a view configuration can also be
 * inserted at an index. Level styles are looked up by an integer level.
 */
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.Models.Common.Documents;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Components.StructuredDocuments.Items;
using PelteRa.Models.Components.StructuredDocuments.Views;
using Utilities.DotNet.Collections.Observables;

namespace PelteRa.Models.Components.StructuredDocuments
{
    public interface IStructuredDocumentConfig : IDocumentConfig, ISharedAttributeDatatypeProvider, IStructuredDocumentItemTypeProvider
    {
        IObservableReadOnlyCollection<ISharedAttributeDatatype> SharedAttributeDatatypes { get; }

        IObservableReadOnlyCollection<IStructuredDocumentItemType> ItemTypes { get; }

        IObservableReadOnlyCollection<IStructuredDocumentTabularViewNamedConfiguration> TabularViewConfigurations { get; }

        IStructuredDocumentTabularViewConfiguration DefaultTabularViewConfiguration { get; }


        IStructuredDocumentItemType CreateItemType(string name, string? description = null);

        void AddItemType(IStructuredDocumentItemType itemType);

        void RemoveItemType(IStructuredDocumentItemType itemType);


        IStructuredDocumentTabularViewNamedConfiguration CreateTabularViewConfiguration(string name, string? description = null);

        void AddTabularViewConfiguration(IStructuredDocumentTabularViewNamedConfiguration tabularViewConfiguration);

        void InsertTabularViewConfiguration(int index, IStructuredDocumentTabularViewNamedConfiguration tabularViewConfiguration);

        void RemoveTabularViewConfiguration(IStructuredDocumentTabularViewNamedConfiguration tabularViewConfiguration);

        
        /// <summary>
        /// GetLevelStyle may return null for a level, whereas GetOrCreateLevelStyle is declared to
        /// return a non-nullable style for it.
        /// </summary>
        IStructuredDocumentLevelStyle? GetLevelStyle(int level);

        IStructuredDocumentLevelStyle GetOrCreateLevelStyle(int level);
    }
}
