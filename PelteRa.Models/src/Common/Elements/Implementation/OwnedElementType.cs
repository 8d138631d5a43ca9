/*
 * Base for element types owned by a document configuration. Their UniqueId comes from the stored
 * "id" attribute, or a new Guid is generated. Their identification parent is the configuration's
 * id context.
 */
using System;
using System.Xml.Linq;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Documents;
using PelteRa.Models.Common.Elements.Implementation;
using PelteRa.Models.Common.Identification;
using Utilities.DotNet.XML;


namespace PelteRa.Models.Common.Elements.Implementation
{
    internal abstract class OwnedElementType<TDocumentConfig> : ElementType, INestedIdentifiable where TDocumentConfig : IDocumentConfig
    {
        public sealed override Guid UniqueId { get; }
        public IIdentifiable IdContext => DocumentConfig.IdContext;

        protected OwnedElementType(TDocumentConfig documentConfig)
        {
            UniqueId = Guid.NewGuid();
            DocumentConfig = documentConfig;
        }

        protected OwnedElementType(XElement sourceXElement, TDocumentConfig documentConfig)
        {
            // A stored id is reused so that it survives a save and reload. If the attribute is
            // missing, a fresh Guid is made, which then stays fixed once saved.
            Guid? id = XmlUtilities.OptionalAttributeGuid(sourceXElement, ID_ATTRNAME);
            if (id is not null)
            {
                UniqueId = id.Value;
            }
            else
            {
                UniqueId = Guid.NewGuid();
            }
            DocumentConfig = documentConfig;
        }

        protected void DoSaveTo(XElement targetXElement)
        {
            // The id is written before the base adds the attribute definitions, so a reload with
            // the XML constructor gets the same UniqueId.
            targetXElement.SetAttributeValue(ID_ATTRNAME, UniqueId);
            base.DoSaveTo(targetXElement);
        }

        protected TDocumentConfig DocumentConfig { get; }
    }
}
