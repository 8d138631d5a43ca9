using System;
using System.Xml.Linq;
using Utilities.DotNet;
using Utilities.DotNet.XML;
using PelteRa.Models.Common;
using PelteRa.Models.Common.Elements.Implementation;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Common.Naming.Implementation;

namespace PelteRa.Models.Components.StructuredDocuments.Items.Implementation
{
    /// <summary>
    /// Type of document item defined within a project
    /// </summary>
    internal sealed class StructuredDocumentItemType : OwnedElementType<IStructuredDocumentConfig>,
        IStructuredDocumentItemType
    {
        #region Constructor/destructor

        private const string OBJECT_TYPE_ID = "SDIT";
        private const string HEADER_ATTRNAME = "header";
        /// <summary>
        /// Files saved before the header attribute existed marked headers only by this type name.
        /// </summary>
        private const string LEGACY_HEADER_TYPE_NAME = "Title";
        private readonly NamedObjectWithDescription m_nameAndDescription;
        private bool m_isHeader;

        /// <summary>
        /// Instantiation from code
        /// </summary>
        /// <param name="owner">Structured Document configuration that owns the Element Type</param>
        /// <param name="name">The intial name of the item type</param>
        /// <param name="description">The initial description of the item type</param>
        internal static StructuredDocumentItemType CreateNew(IStructuredDocumentConfig owner, string name, string? description = null)
        {
            return new StructuredDocumentItemType(owner, name, description);
        }
        
        
        /// <summary>
        /// Instantiation from XML
        /// </summary>
        /// <param name="sourceElement">The element to take the data from</param>
        /// <param name="owner">Structured Document configuration that owns the Element Type</param>
        /// <param name="datatypeProvider">The attribute-datatype provider to use</param>
        internal static StructuredDocumentItemType LoadFrom(XElement sourceElement, IStructuredDocumentConfig owner, Common.Attributes.Datatypes.ISharedAttributeDatatypeProvider datatypeProvider)
        {
            return new StructuredDocumentItemType(sourceElement, owner, datatypeProvider);
        }
        
        /// <summary>
        /// Save the contents of this element to the target element
        /// </summary>
        /// <param name="targetElement">The XML element to save to</param>
        internal void SaveTo(XElement targetElement)
        {
            DoSaveTo(targetElement);
            // Name and description are stored on the same element as the base data.
            m_nameAndDescription.SaveTo(targetElement);
            // The header attribute is written when true, or when the legacy name check would
            // otherwise read a type without it as a header.
            if (m_isHeader || string.Equals(Name, LEGACY_HEADER_TYPE_NAME, StringComparison.OrdinalIgnoreCase))
            {
                targetElement.SetAttributeValue(HEADER_ATTRNAME, m_isHeader);
            }
        }
        
        /// <summary>
        /// Private constructor
        /// </summary>
        /// <param name="owner">Structured Document configuration that owns the Element Type</param>
        /// <param name="name">Initial name of item type</param>
        /// <param name="description">The intial description of the item type</param>
        private StructuredDocumentItemType(IStructuredDocumentConfig owner, string name, string? description)
            : base(owner)
        {
            m_nameAndDescription = new NamedObjectWithDescription(name, description);
        }
    
        /// <summary>
        /// Private constructor
        /// </summary>
        /// <param name="sourceElement">The element to take the data from</param>
        /// <param name="owner">Structured Document configuration that owns the Element Type</param>
        /// <param name="datatypeProvider">The attribute-datatype provider to use</param>
        private StructuredDocumentItemType(XElement sourceElement, IStructuredDocumentConfig owner, Common.Attributes.Datatypes.ISharedAttributeDatatypeProvider datatypeProvider)
            : base(sourceElement, owner)
        {
            m_nameAndDescription = new NamedObjectWithDescription(sourceElement);
            // An explicit header attribute always wins. Without it, a type named 'Title' (any
            // case) counts as a header, so older files keep their headings.
            m_isHeader = sourceElement.Attribute(HEADER_ATTRNAME) != null
                ? XmlUtilities.OptionalAttributeBool(sourceElement, HEADER_ATTRNAME, false)
                : string.Equals(Name, LEGACY_HEADER_TYPE_NAME, StringComparison.OrdinalIgnoreCase);
            // Name is read before this line because the legacy header check above needs it.
            DoLoadFrom(sourceElement, datatypeProvider);
        }

        protected override void Dispose(bool disposing)
        {
            if ( disposing)
            {
                m_nameAndDescription.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region IItemType Members

        /// <summary>
        /// Name of Item Type
        /// </summary>

        public string Name 
        { 
            get => m_nameAndDescription.Name;
            set
            {
                if (Name == value) return;
                m_nameAndDescription.Name = value;
                // TraceInfo contains the name, so it is reported as changed along with it.
                OnPropertyChanged(nameof(TraceInfo));
                OnPropertyChanged(nameof(Name));
            }
        }

        /// <summary>
        /// The (detailed) description of the item type
        /// </summary>
        public string? Description 
        { 
            get => m_nameAndDescription.Description;
            set
            {
                if (Description == value) return;
                m_nameAndDescription.Description = value;
                OnPropertyChanged(nameof(Description));
            }
        }

        /// <summary>
        /// Whether items of this type should be treated as document headers (bold text style, etc.)
        /// </summary>
        public bool IsHeader
        {
            get => m_isHeader;
            set
            {
                if (m_isHeader == value) return;
                m_isHeader = value;
                OnPropertyChanged(nameof(IsHeader));
            }
        }

        #endregion 

        #region Overrides
        
        /// <summary>
        /// For traceback
        /// </summary>
        protected override string TraceInfo => $@"Name: {Name}, " + base.TraceInfo;

        /// <summary>
        /// For traceback
        /// </summary>
        protected override string ObjectTypeId => OBJECT_TYPE_ID;

        #endregion
    }
}
