/*
 * Defines the base for elements that are stored in a file and keep their links to other documents.
 * Outgoing links are owned here: they are read from and written to child elements of the
 * document's XML, resolved against a locater or a target document, and detached again. Incoming
 * relations are only registered and unregistered here, presumably by the documents that own them.
 * Identifier lookup starts at the document and tries outgoing links first, then the configuration,
 * then the base element. After the base save, each outgoing link is written as its own child
 * element.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using PelteRa.Models.Common.Documents.Implementation;
using PelteRa.Models.Common.Elements.Implementation;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Projects;
using Utilities.DotNet;
using Utilities.DotNet.Collections;
using Utilities.DotNet.Collections.Observables;
namespace PelteRa.Models.Common.Documents.Implementation
{
    internal abstract class Document<TConfig> : Element<TConfig>, IDocument<TConfig>
        where TConfig : IDocumentConfig
    {
        /// <summary>
        /// Tag name of each outgoing-link child element; loading and saving both use it.
        /// </summary>
        private const string DOCS_RELATION_TAGNAME = "DocumentLink";

        #region Event Definitions

        public event Action? Saved;

        #endregion

        #region Events Emitters & Trackers

        protected void OnSaved() => Saved?.Invoke();

        #endregion

        private readonly ObservableCollection<DocumentLink> m_outgoingDocLinks = new();
        private readonly ObservableCollection<IDocumentsRelation> m_incomingDocsRelations = new();

        #region Public Properties

        public IFile File { get; }
        /// <summary>
        /// The configuration is the element's type, exposed through the document-config interface.
        /// </summary>
        public IDocumentConfig Configuration => Type;

        /// <summary>
        /// Exposes the owned DocumentLink objects as read-only relations.
        /// </summary>
        public IObservableReadOnlyCollection<IDocumentsRelation> OutgoingDocumentsRelations => m_outgoingDocLinks;
        public IObservableReadOnlyCollection<IDocumentsRelation> IncomingDocumentsRelations => m_incomingDocsRelations;
        #endregion

        #region Abstract Methods

        public abstract void Save();

        public abstract System.Threading.Tasks.Task SaveAsync();

        #endregion

        #region Public Methods

        /// <summary>
        /// Only accepts global ids whose root matches this document's UniqueId; any other root
        /// throws ArgumentException. The traverser then moves once past its first component before
        /// the walk starts.
        /// </summary>
        public IIdentifiable? Locate(GlobalId id)
        {
            if (UniqueId != id.RootId.UniqueId)
            {
                throw new ArgumentException("The global identifier is not rooted to this document", ID_ATTRNAME);
            }

            PathIdTraverser traverser = new(id);
            _ = traverser.MoveNext();

            return Locate(traverser);
        }

        /// <summary>
        /// A local id is walked from its first component, without the root check or the initial
        /// advance done for global ids.
        /// </summary>
        public IIdentifiable? Locate(LocalId id)
        {
            PathIdTraverser traverser = new(id);

            return Locate(traverser);
        }

        public void Discard()
        {
            File.DiscardDocument(this);
        }

        #endregion

        /// <summary>
        /// Builds a new document, passing true as the base's second flag (the flag OwnedElement
        /// forwards as initializeAttributes).
        /// </summary>
        protected Document
        (
            TConfig configuration, 
            IFile file
        ) 
            : base(configuration, true)
        {
            File = file;
        }

        /// <summary>
        /// Builds a document from stored XML. File is assigned only after the base constructor has
        /// run, so code the base runs during loading cannot see it yet.
        /// </summary>
        protected Document
        (
            XElement    sourceXElement, 
            TConfig     configuration,
            IFile       file
        ) 
            : base(sourceXElement, configuration)
        {
            File = file;
        }

        protected override string TraceInfo => $"File: {File.ProjectRelativePath}, " + base.TraceInfo;


        /// <summary>
        /// Each outgoing link is asked to resolve its target through the locater. Links that are
        /// already resolved or do not match are handled by DocumentLink itself.
        /// </summary>
        public virtual void ResolveAllGlobalRelations(IGlobalLocater globalLocater)
        {
            EnumerableUtilities.ForEach(m_outgoingDocLinks, dr => dr.ResolveTarget(globalLocater));
        }

        /// <summary>
        /// Lets each outgoing link resolve against one specific document, for example a document
        /// that has just become available.
        /// </summary>
        public virtual void ResolveGlobalRelationsTo(IDocument targetDocument)
        {
            EnumerableUtilities.ForEach(m_outgoingDocLinks, dr => dr.ResolveTarget(targetDocument));
        }

        public virtual void DetachAllGlobalRelations()
        {
            EnumerableUtilities.ForEach(m_outgoingDocLinks, dr => dr.DetachTarget());
        }

        /// <summary>
        /// Each outgoing link gets the id and decides for itself whether it points to that
        /// document.
        /// </summary>
        public virtual void DetachGlobalRelationsTo(Guid documentId)
        {
            EnumerableUtilities.ForEach(m_outgoingDocLinks, dr => dr.DetachTarget(documentId));
        }

        /// <summary>
        /// Outgoing links are loaded and added before the base element loads the rest of the XML.
        /// Links added here are not resolved yet; a resolve method has to be called afterwards.
        /// </summary>
        protected void DoLoadFrom(XElement sourceXElement)
        {
            foreach (XElement docRelXElement in sourceXElement.Elements(DOCS_RELATION_TAGNAME))
            {
                m_outgoingDocLinks.Add(DocumentLink.LoadFrom(docRelXElement, this));
            }

            base.DoLoadFrom(sourceXElement);
        }

        /// <summary>
        /// Creates the relation with an empty string as its last argument and does not attach it;
        /// the caller must still pass it to AddOutgoingDocumentsRelation.
        /// </summary>
        public IDocumentsRelation CreateDocumentsRelation(IDocumentsRelationType type, ReferenceId targetDocumentId)
        {
            return DocumentLink.CreateNew(type, this, targetDocumentId, string.Empty);
        }

        public void AddOutgoingDocumentsRelation(IDocumentsRelation documentsRelation)
        {
            // The cast makes any relation that is not a DocumentLink throw InvalidCastException.
            AddOutgoingDocumentsRelation((DocumentLink)documentsRelation);
        }

        public void RemoveOutgoingDocumentsRelation(IDocumentsRelation documentsRelation)
        {
            RemoveOutgoingDocumentsRelation((DocumentLink)documentsRelation);
        }

        public void RegisterIncomingDocumentsRelation(IDocumentsRelation documentsRelation)
        {
            // Incoming relations are not checked for duplicates, so registering the same relation
            // twice stores it twice.
            m_incomingDocsRelations.Add(documentsRelation);
        }

        public void UnregisterIncomingDocumentsRelation(IDocumentsRelation documentsRelation)
        {
            m_incomingDocsRelations.Remove(documentsRelation);
        }


        /// <summary>
        /// Adding a link that is already present does nothing. A new link is resolved at once when
        /// the file's container has a document repository; otherwise it stays unresolved until one
        /// of the resolve methods runs.
        /// </summary>
        private void AddOutgoingDocumentsRelation(DocumentLink documentsRelation)
        {
            if (!m_outgoingDocLinks.Contains(documentsRelation))
            {
                m_outgoingDocLinks.Add(documentsRelation);
                if (File.Container?.DocumentRepository is not null)
                {
                    documentsRelation.ResolveTarget(File.Container.DocumentRepository);
                }
            }
        }

        private void RemoveOutgoingDocumentsRelation(DocumentLink documentsRelation)
        {
            // A link is detached only when it was actually in the list and already has a resolved
            // target.
            if (m_outgoingDocLinks.Remove(documentsRelation) && documentsRelation.Target is not null)
            {
                documentsRelation.DetachTarget(documentsRelation.Target.UniqueId);
            }
        }

        /// <summary>
        /// Base content is written first and the DocumentLink children are appended after it, which
        /// is the reverse of the loading order.
        /// </summary>
        protected void DoSaveTo(XElement targetXElement)
        {
            base.DoSaveTo(targetXElement);

            SaveDocumentsRelationsTo(targetXElement);
        }

        /// <summary>
        /// Outgoing links are owned and disposed one by one. For incoming relations only the
        /// collection is disposed, not its items.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_outgoingDocLinks.DisposeAll();
                m_outgoingDocLinks.Dispose();
                m_incomingDocsRelations.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lookup order: a matching outgoing link takes the rest of the path, then the
        /// configuration, then the base element.
        /// </summary>
        protected override IIdentifiable? DoLocate(PathIdTraverser traverser)
        {
            ReferenceId? currentComponent = traverser.CurrentComponent;

            // The null-forgiving Value assumes the traverser still has a current component when
            // this method is called.
            DocumentLink? documentLink = m_outgoingDocLinks.FirstOrDefault(r => r.UniqueId == currentComponent!.Value.UniqueId);
            if (documentLink is not null)
            {
                _ = traverser.MoveNext();

                return documentLink.Locate(traverser);
            }

            // If the configuration moved the traverser, it has claimed the path, and its result is
            // returned even when that result is null.
            IIdentifiable? located = Configuration.Locate(traverser);
            if (currentComponent != traverser.CurrentComponent)
            {
                return located;
            }

            return base.DoLocate(traverser);
        }

        private void SaveDocumentsRelationsTo(XElement targetXElement)
        {
            foreach (DocumentLink docLink in m_outgoingDocLinks)
            {
                XElement childXElement = new(DOCS_RELATION_TAGNAME);
                docLink.SaveTo(childXElement);

                targetXElement.Add(childXElement);
            }
        }
    }
}
