using System;
using System.Linq;
using System.Xml.Linq;
using Utilities.DotNet;
using Utilities.DotNet.XML;
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Common.Documents;
using PelteRa.Models.Common.Elements.Implementation;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Common.Relationships;
using PelteRa.Models.Common.Relationships.Implementation;
using PelteRa.Models.Components.StructuredDocuments.Implementation;
using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.Services;

namespace PelteRa.Models.Components.StructuredDocuments.Items.Implementation
{
    /// <summary>
    /// Item in a structured document
    /// </summary>
    internal sealed class StructuredDocumentItem : OwnedElement<IStructuredDocumentItemType, StructuredDocument>,
        IStructuredDocumentItem
    {
        #region IStructuredDocumentItem Implementation

        // Outgoing links from this item
        public IObservableReadOnlyCollection<IStructuredDocumentItemRelation> OutgoingRelations => m_outgoingLinks;

        // Incoming links to this item
        public IObservableReadOnlyCollection<IElementsRelation> IncomingRelations => m_incomingLinks;
        
        /// <summary>
        /// Create an outgoing relation from this document item
        /// </summary>
        /// <param name="type">Type of Relation</param>
        /// <param name="documentsRelation">Documents link</param>
        /// <param name="targetId">Target requirement item id</param>
        /// <returns>The link that was created</returns>
        public IStructuredDocumentItemRelation CreateOutgoingRelation(IDocumentElementsRelationType type, IDocumentsRelation documentsRelation, LocalId targetId)
        {
            // The link is only created here; it is not added to this item or attached until
            // AddOutgoingRelation is called with it.
            return StructuredDocumentItemLink.CreateNew(type, documentsRelation, this, targetId);
        }
        
        /// <summary>
        /// Add an outgoing relation to this document item
        /// </summary>
        /// <param name="relation">The Relation to add</param>
        public void AddOutgoingRelation(IStructuredDocumentItemRelation relation)
        {
            // The cast means only links made by StructuredDocumentItemLink can be added; any other
            // implementation throws InvalidCastException.
            AddRelation((StructuredDocumentItemLink)relation);
        }
        
        /// <summary>
        /// Remove an outgoing relation from this item
        /// </summary>
        /// <param name="relation">The relation to remove</param>
        public void RemoveOutgoingRelation(IStructuredDocumentItemRelation relation)
        {
            // Removing a link that is not in the collection still detaches it from its documents
            // relation before the remove does nothing.
            RemoveRelation((StructuredDocumentItemLink)relation);            
        }

        /// <summary>
        /// Register a new incoming relation
        /// </summary>
        /// <param name="relation">The relation to register</param>
        public void RegisterIncomingRelation(IElementsRelation relation)
        {
            m_incomingLinks.Add(relation);
        }

        /// <summary>
        /// Unregister an incoming relation
        /// </summary>
        /// <param name="relation">The relation to unregister</param>
        public void UnregisterIncomingRelation(IElementsRelation relation)
        {
            m_incomingLinks.Remove(relation);
        }
        
        /// <summary>
        /// Attach all outgoing relations and refresh the incoming document relations
        /// </summary>
        public void AttachRelations()
        {
            foreach ( var link in m_outgoingLinks)
            {
                link.AttachToDocumentsRelation();
            }
            // Runs once after all outgoing links are attached, so the document sees the full set
            // in a single refresh.
            Document.RefreshIncomingDocumentRelations();
        }
        
        /// <summary>
        /// Detach all outgoing and incoming relations
        /// </summary>
        public void DetachRelations()
        {
            foreach ( var link in m_outgoingLinks)
            {
                // Outgoing links stay in the collection after detaching, so AttachRelations can
                // attach the same links again.
                link.DetachFromDocumentsRelation();
            }
            
            // Copy before iterating, as detaching may change the collection
            var incomingRelations = m_incomingLinks.Cast<IResolvableTargetElementsRelation>().ToArray();
            foreach (var relation in incomingRelations)
            {
                relation.DetachTarget(true);
            }
        }
        
        /// <summary>
        /// Duplicate this document item
        /// </summary>
        /// <returns>Duplicated item</returns>
        public IStructuredDocumentItem Duplicate() => new StructuredDocumentItem(this);

        #endregion
        
        #region Private attributes and properties
        
        // Name of the 'type' attribute
        private const string TYPE_ATTRNAME = "type";
        // Level of TOI item
        private const string LEVEL_ATTRNAME = "level";
        // TOI level 'defaultValue'
        internal const int MIN_LEVEL = 1;
        // TOI level 'maximalValue'
        internal const int MAX_LEVEL = 9;

        // Element link tag name
        private const string ELEMENT_LINK_TAGNAME = "ElementLink";
        
        // Object type id for this element
        private const string OBJECT_TYPE_ID = "SDI";

        // Links initiated by this item
        private readonly ObservableCollection<StructuredDocumentItemLink> m_outgoingLinks = new ObservableCollection<StructuredDocumentItemLink>();
        
        // Links to this item
        private readonly ObservableCollection<IElementsRelation> m_incomingLinks = new ObservableCollection<IElementsRelation>();

        // Level of this item
        private int m_level = MIN_LEVEL;

        #endregion 
        
        #region Private methods

        /// <summary>
        /// Initializing constructor of a document item
        /// </summary>
        /// <param name="type">Item type of the item</param>
        /// <param name="document"> Document the item is assigned to</param>
        // Instantiation from code
        private StructuredDocumentItem(IStructuredDocumentItemType type, StructuredDocument document) : base(type, true, document)
        {
        }
        
        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="other">Item to be copied</param>
        private StructuredDocumentItem(StructuredDocumentItem other) : base(other, other.Document)
        {
            // Outgoing and incoming links are not copied, so the duplicate starts with no
            // relations.
            m_level = other.m_level;
        }
        
        /// <summary>
        /// Initializing constructor of a <see cref="StructuredDocumentItem"/>
        /// </summary>
        /// <param name="sourceXElement">XML element containing the description</param>
        /// <param name="type">Item type of the new document item</param>
        /// <param name="document">Document the item is assigned to</param>
        // Instantiation from XML
        private StructuredDocumentItem(XElement sourceXElement, IStructuredDocumentItemType type, StructuredDocument document) :
            base(sourceXElement, type, document)
        {
            // A missing level attribute reads as MIN_LEVEL, matching SaveTo, which omits the
            // attribute at that level. Values outside 1..9 are clamped by the Level setter.
            Level = (int?)sourceXElement.Attribute(LEVEL_ATTRNAME) ?? MIN_LEVEL;
            // Level is set before links are loaded; links go through AddRelation, so each one is
            // attached to its documents relation while loading.
            DoLoadFrom(sourceXElement);
        }
        
        /// <summary>
        /// Create a new document item
        /// </summary>
        /// <param name="type">Item type of the item</param>
        /// <param name="document">Document the item is assigned to</param>
        /// <returns>The item created</returns>
        internal static StructuredDocumentItem CreateNew(IStructuredDocumentItemType type, StructuredDocument document)
        {
            return new StructuredDocumentItem(type, document);
        }
        
        /// <summary>
        /// Load a document item from the element provided
        /// </summary>
        /// <param name="sourceXElement">The XML element containing the data</param>
        /// <param name="document">Document the item is assigned to</param>
        /// <returns>The item loaded</returns>
        internal static StructuredDocumentItem LoadFrom(XElement sourceXElement, StructuredDocument document)
        {
            // The type name must match an item type in the document's configuration, so the
            // configuration has to be loaded before any item.
            var typeName = XmlUtilities.MandatoryAttribute(sourceXElement, TYPE_ATTRNAME);
            
            var type = document.Configuration.GetItemType(typeName);
            if (type is null)
                throw new XmlFileProcessingException($@"Document item type '{typeName}' not found", sourceXElement);

            return new StructuredDocumentItem(sourceXElement, type, document);
        }
        
        /// <summary>
        /// Load the contents of this element from the element provided
        /// </summary>
        /// <param name="sourceXElement">The XML element containing the data</param>
        private void DoLoadFrom(XElement sourceXElement)
        {
            base.DoLoadFrom(sourceXElement);
            LoadLinksFrom(sourceXElement);
        }
        
        /// <summary>
        /// Load links content for this item
        /// </summary>
        /// <param name="sourceXElement">The XML element containing the item info</param>
        private void LoadLinksFrom(XElement sourceXElement)
        {
            foreach (var element in sourceXElement.Elements(ELEMENT_LINK_TAGNAME))
            {
                AddRelation(StructuredDocumentItemLink.LoadFrom(element, this, Document));
            }
        }

        /// <summary>
        /// Save the contents of this element to the target element
        /// </summary>
        /// <param name="targetXElement">The XML element to save to</param>
        internal void SaveTo(XElement targetXElement)
        {
            DoSaveTo(targetXElement);
            
            targetXElement.SetAttributeValue( TYPE_ATTRNAME, Type.Name );
            // Level 1 is never written, which keeps files small and relies on the load default
            // being MIN_LEVEL.
            if ( m_level > MIN_LEVEL)
                targetXElement.SetAttributeValue(LEVEL_ATTRNAME, m_level);
            
            SaveElementLinksTo(targetXElement);
        }
        
        /// <summary>
        /// Save the outgoing links as element link tags
        /// </summary>
        /// <param name="targetXElement">The XML element to save to</param>
        private void SaveElementLinksTo(XElement targetXElement)
        {
            foreach ( var link in m_outgoingLinks)
            {
                var el = new XElement(ELEMENT_LINK_TAGNAME);
                // Each link writes into a fresh ElementLink element, which LoadLinksFrom reads
                // back in the same order.
                link.SaveTo(el);  
                
                targetXElement.Add(el);
            }
        }
        
        /// <summary>
        /// Helper method to add a new (already created) relation
        /// </summary>
        /// <param name="relation">Element to be added</param>
        private void AddRelation(StructuredDocumentItemLink relation)
        {
            // Added before attaching, so the link is already in the collection when the documents
            // relation sees it.
            m_outgoingLinks.Add(relation);
            relation.AttachToDocumentsRelation();
        }
        
        /// <summary>
        /// Helper method to remove an existing relation
        /// </summary>
        /// <param name="relation">Element to be removed</param>
        private void RemoveRelation(StructuredDocumentItemLink relation)
        {
            // Detached before removal, the reverse of AddRelation's order.
            relation.DetachFromDocumentsRelation();
            m_outgoingLinks.Remove(relation);
        }

        #endregion

        #region Overrides

        /// <summary>
        /// For traceback
        /// </summary>
        protected override string ObjectTypeId => OBJECT_TYPE_ID;

        /// <summary>
        /// Helper to be overridden by deriving classes.
        /// Dispose of used resources.
        /// </summary>
        /// <param name="disposing">True if dispose shall be performed</param>
        protected override void Dispose(bool disposing)
        {
            if ( disposing)
            {
                // The links are disposed before the collection that holds them, and both before
                // the base class releases its own resources.
                m_outgoingLinks.DisposeAll();
                m_outgoingLinks.Dispose();
            }
            
            base.Dispose(disposing);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Level of this element
        /// </summary>
        public int Level
        {
            get => m_level;
            set
            {
                // The equality check uses the raw value, so setting 12 when the level is already 9
                // still clamps to 9 and raises PropertyChanged.
                if (m_level == value) return;
                
                // Out-of-range values are clamped, not rejected; for example 0 becomes 1 and 12
                // becomes 9.
                m_level = Math.Clamp(value, MIN_LEVEL, MAX_LEVEL);
                OnPropertyChanged(nameof(Level));
            }
        }
        
        #endregion
    }
}
