/*
 * Declares an element type: identifiable, versionable, able to locate within its context, and
 * owning an observable collection of attribute definitions. A definition is created from a name
 * and either an IAttributeDatatype or an EAttributeDataType, with a description that defaults to
 * null. It can then be added or removed.
 */
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Common.Versioning;
using Utilities.DotNet.Collections.Observables;

namespace PelteRa.Models.Common.Elements
{
    public interface IElementType : IIdentifiable, IVersionable, IAttributeDefinitionProvider, IContextLocater
    {
        IObservableReadOnlyCollection<IAttributeDefinition> AttributeDefinitions { get; }

        IAttributeDefinition CreateAttributeDefinition(string name, IAttributeDatatype datatype, string? description = null);
        
        IAttributeDefinition CreateAttributeDefinition(string name, EAttributeDataType type, string? description = null);

        void AddAttributeDefinition(IAttributeDefinition attributeDefinition);

        void RemoveAttributeDefinition(IAttributeDefinition attributeDefinition);
    }
}
