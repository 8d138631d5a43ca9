using System;
using System.Xml.Linq;
using Utilities.DotNet.XML;
using PelteRa.Models.Common.Documents;
using PelteRa.Models.Common.Elements;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Common.Relationships;
using PelteRa.Models.Common.Relationships.Implementation;

namespace PelteRa.Models.Components.StructuredDocuments.Items.Implementation
{
    /// <summary>
    /// Link between a structured document item and an element 
    /// </summary>
    internal sealed class StructuredDocumentItemLink : ElementLink<IDocumentElementsRelationType>, 
        IStructuredDocumentItemRelation
    {
        #region Attributes and properties
        
        // Name of the 'type' attribute
        private const string TYPE_ATTRNAME = "type";
        
        // Object type id for this element
        private const string OBJECT_TYPE_ID = "DL";
        
        #endregion

        #region Constructor/destructor

        /// <summary>
        /// Create a link from code
        /// </summary>
        /// <param name="type">The type of relation</param>
        /// <param name="documentsRelation">The document relation the link is created for</param>
        /// <param name="source">Source TOI item</param>
        /// <param name="targetId">Local Id of target requirement item</param>
        /// <returns>The link created</returns>
        // Instantiation from code
        internal static StructuredDocumentItemLink CreateNew(IDocumentElementsRelationType type, IDocumentsRelation documentsRelation, 
            IStructuredDocumentItem source, LocalId targetId)
        {
            return new StructuredDocumentItemLink(type, documentsRelation, source, targetId);
        }
        
        /// <summary>
        /// Initializing constructor of a document link
        /// </summary>
        /// <param name="type">Type of relation</param>
        /// <param name="documentsRelation">Documents relation to be resolved</param>
        /// <param name="source">Source TOI item</param>
        /// <param name="targetId">Local Id of target requirement item</param>
        // Instantiation from code
        private StructuredDocumentItemLink(IDocumentElementsRelationType type, 
            IDocumentsRelation documentsRelation, IStructuredDocumentItem source, LocalId targetId)
            : base(type, documentsRelation, source, targetId)
        {
        }
        
        /// <summary>
        /// Initializing constructor of an document link
        /// </summary>
        /// <param name="sourceXElement">XML element containing the description</param>
        /// <param name="type">Type of relation</param>
        /// <param name="document">Document the item is assigned to</param>
        /// <param name="sourceItem">Source TOI item</param>
        // Instantiation from XML
        private StructuredDocumentItemLink(XElement sourceXElement, IDocumentElementsRelationType type, IStructuredDocument document, IStructuredDocumentItem sourceItem)
            : base(sourceXElement, type, document, sourceItem)
        {
            DoLoadFrom(sourceXElement);
        }

        /// <summary>
        /// Load the contents of a document link from the element provided
        /// </summary>
        /// <param name="sourceXElement">The XML element containing the data</param>
        /// <param name="container">The content item this link is contained in</param>
        /// <param name="document">The document the item is a member of</param>
        internal static StructuredDocumentItemLink LoadFrom(XElement sourceXElement, IStructuredDocumentItem container, IStructuredDocument document)
        {
            // The 'type' attribute is required; if it is missing, MandatoryAttribute reports an
            // error before any relation type lookup is made.
            var typeName = XmlUtilities.MandatoryAttribute(sourceXElement, TYPE_ATTRNAME);
            
            // The relation type is looked up by name in the document's configuration, so the
            // configuration must define it before links are loaded.
            var type = document.Configuration.GetElementsRelationType(typeName);
            if (type is null)
                throw new XmlFileProcessingException($@"Document elements relation type '{typeName}' not found", sourceXElement);

            // The base constructor reads the common link data, then DoLoadFrom reads the remaining
            // content.
            return new StructuredDocumentItemLink(sourceXElement, type, document, container);
        }

        /// <summary>
        /// Save the contents of a document link to the target element
        /// </summary>
        /// <param name="targetElement">The XML element to save to</param>
        internal void SaveTo(XElement targetElement)
        {
            // Writes the base link attributes first, then the type name; LoadFrom needs that type
            // attribute back.
            DoSaveTo(targetElement);
        }
        
        #endregion

        #region Private methods

        /// <summary>
        /// Save environment to XML
        /// </summary>
        /// <param name="targetXElement">The XML element to save to</param>
        private void DoSaveTo(XElement targetXElement)
        {
            // Save parent element attributes
            base.DoSaveTo(targetXElement);

            // Save link type
            targetXElement.SetAttributeValue(TYPE_ATTRNAME, Type.Name);
        }

        #endregion
        
        #region Overrides

        /// <summary>
        /// Object type ID
        /// </summary>
        protected override string ObjectTypeId => OBJECT_TYPE_ID;

        #endregion
    }
}
