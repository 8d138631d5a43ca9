/*
 * Holds the settings shared by all documents of one type: attribute definitions from the base,
 * named relation types between documents, and named relation types between elements. Both kinds of
 * relation type are looked up by name. A "Default" type is created the first time it is asked for,
 * and a default type that is still untouched is left out when saving. Loading and saving go
 * through the base first and then handle element relation types before document relation types.
 * The id context can be set once to give nested identifiers their parent.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Documents.Implementation;
using PelteRa.Models.Common.Elements.Implementation;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Common.Relationships;
using PelteRa.Models.Common.Relationships.Implementation;
using Utilities.DotNet;
using Utilities.DotNet.Collections;
using Utilities.DotNet.Collections.Observables;
namespace PelteRa.Models.Common.Documents.Implementation
{
    /// <summary>
    /// Defines a configuration which can be used by documents of the same type.
    /// </summary>
    internal abstract class DocumentConfig : ElementType, IDocumentConfig, INestedIdentifiable
    {
        /// <summary>
        /// Parent used for nested identification; it starts as null and may be assigned only once.
        /// </summary>
        private IIdentifiable? m_idContext;
        private const string DOCS_RELATION_TYPE_TAGNAME = "DocumentsRelationType";
        private const string ELEMENTS_RELATION_TYPE_TAGNAME = "ElementsRelationType";

        private readonly ObservableCollection<DocumentsRelationType> m_docsRelationTypes = new();
        private readonly ObservableCollection<DocumentElementsRelationType> m_elementsRelationTypes = new();

        protected DocumentConfig()
        { }

        public IObservableReadOnlyCollection<IDocumentsRelationType> DocumentsRelationTypes
        {
            get => m_docsRelationTypes;
        }

        /// <summary>
        /// Assigning the value that is already stored returns early without raising a change.
        /// Assigning a different non-null value after one is stored throws
        /// InvalidOperationException.
        /// </summary>
        public IIdentifiable? IdContext 
        {
            get => m_idContext;
            internal set
            {
                if (Equals(m_idContext, value))
                {
                    return;
                }
                if (m_idContext is not null)
                {
                    throw new InvalidOperationException("IdContext can only be set once.");
                }
                if (value is null)
                {
                    throw new ArgumentException("IdContext cannot be set to null", nameof(value));
                }
                m_idContext = value;
                OnPropertyChanged(nameof(IdContext));
            }
        }

        /// <summary>
        /// Accepts only DocumentsRelationType instances; the cast throws for any other
        /// implementation. Names are not checked for duplicates.
        /// </summary>
        public void AddDocumentsRelationType(IDocumentsRelationType docsRelationType)
        {
            m_docsRelationTypes.Add((DocumentsRelationType)docsRelationType);
        }
        /// <summary>
        /// Returns the first type with this name, compared case-sensitively. Only the exact name
        /// "Default" is created when missing. The created default is added to the list, so later
        /// calls get the same instance.
        /// </summary>
        public IDocumentsRelationType? GetDocumentsRelationType(string name)
        {
            DocumentsRelationType? type = m_docsRelationTypes.FirstOrDefault(o => o.Name == name);

            if (type is null && name == "Default")
            {
                type = DocumentsRelationType.CreateDefault(this);
                m_docsRelationTypes.Add(type);
            }

            return type;
        }

        /// <summary>
        /// The null-forgiving operator holds because looking up "Default" always returns an
        /// existing type or a newly created one.
        /// </summary>
        public IDocumentsRelationType GetDefaultDocumentsRelationType() => GetDocumentsRelationType("Default")!;

        public void AddElementsRelationType(IDocumentElementsRelationType elementsRelationType)
        {
            m_elementsRelationTypes.Add((DocumentElementsRelationType)elementsRelationType);
        }

        /// <summary>
        /// Works like the document-relation lookup: matching is case-sensitive, and a missing
        /// "Default" is created and kept.
        /// </summary>
        public IDocumentElementsRelationType? GetElementsRelationType(string name)
        {
            DocumentElementsRelationType? type = m_elementsRelationTypes.FirstOrDefault(o => o.Name == name);

            if (type is null && name == "Default")
            {
                type = DocumentElementsRelationType.CreateDefault(this);
                m_elementsRelationTypes.Add(type);
            }

            return type;
        }

        public IDocumentElementsRelationType GetDefaultElementsRelationType() => GetElementsRelationType("Default")!;

        /// <summary>
        /// Asking for "Default" never reaches the create path, because the lookup has already
        /// created it. Any other missing name gets a new type, which is added and returned.
        /// </summary>
        public IDocumentsRelationType GetOrCreateDocumentsRelationType(string name) 
        {
            IDocumentsRelationType? type = GetDocumentsRelationType(name);
            if (type is not null)
            {
                return type;
            }
            
            type = DocumentsRelationType.CreateNew(this, name);
            m_docsRelationTypes.Add((DocumentsRelationType)type);
            return type;
        }

        public IDocumentElementsRelationType GetOrCreateElementsRelationType(string name)
        {
            IDocumentElementsRelationType? type = GetElementsRelationType(name);
            if (type is not null)
            {
                return type;
            }

            DocumentElementsRelationType newType = DocumentElementsRelationType.CreateNew(this, name);
            m_elementsRelationTypes.Add(newType);
            return newType;
        }


        /// <summary>
        /// Element relation types are loaded before document relation types, after the base has
        /// loaded the attribute definitions. Each one goes through the Add methods, so they are
        /// added without any name checks.
        /// </summary>
        private protected void DoLoadFrom(XElement sourceElement, ISharedAttributeDatatypeProvider datatypeProvider)
        {
            base.DoLoadFrom(sourceElement, datatypeProvider);

            foreach (XElement elementsRelTypeXElement in sourceElement.Elements(ELEMENTS_RELATION_TYPE_TAGNAME))
            {
                AddElementsRelationType(DocumentElementsRelationType.LoadFrom(elementsRelTypeXElement, this, datatypeProvider));
            }
            foreach (XElement docsRelTypeXElement in sourceElement.Elements(DOCS_RELATION_TYPE_TAGNAME))
            {
                AddDocumentsRelationType(DocumentsRelationType.LoadFrom(docsRelTypeXElement, this, datatypeProvider));
            }
        }

        private protected void DoSaveTo(XElement targetElement)
        {
            base.DoSaveTo(targetElement);

            // A default that is still pristine is not written. After a reload the lookup creates
            // it again on demand, so it comes back as an equivalent type, not the same object.
            foreach (DocumentElementsRelationType elementsRelType in m_elementsRelationTypes.Where(o => !o.IsPristineDefault))
            {
                XElement childXElement = new(ELEMENTS_RELATION_TYPE_TAGNAME);
                elementsRelType.SaveTo(childXElement);

                targetElement.Add(childXElement);
            }

            foreach (DocumentsRelationType docsRelType in m_docsRelationTypes.Where(o => !o.IsPristineDefault))
            {
                XElement childXElement = new(DOCS_RELATION_TYPE_TAGNAME);
                docsRelType.SaveTo(childXElement);

                targetElement.Add(childXElement);
            }
        }

        /// <summary>
        /// Each relation type is disposed before its collection is. The base then disposes the
        /// attribute definitions.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_docsRelationTypes.DisposeAll();
                m_elementsRelationTypes.DisposeAll();
                m_docsRelationTypes.Dispose();
                m_elementsRelationTypes.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
