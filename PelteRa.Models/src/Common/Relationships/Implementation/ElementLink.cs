/*
 * Models a link from a source element to a target element identified by a local id, grouped under
 * a documents relation. A newly created link records the target id and is flagged IsNew. A loaded
 * link reads its target-id and doc-link-id attributes and looks up the documents relation in the
 * owning document at once, failing the load if that relation is missing or of the wrong type. The
 * target itself is found later by ResolveTarget, which also registers the link on the target as an
 * incoming relation, and is released by DetachTarget. Lookup problems are kept as issues rather
 * than thrown, and DoSaveTo writes both ids back as local ids.
 */
using System.Xml.Linq;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Common.Documents;
using PelteRa.Models.Common.Elements;
using PelteRa.Models.Common.Elements.Implementation;
using PelteRa.Models.Issues.Implementation;
using PelteRa.Models.Issues;
using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.Exceptions;
using Utilities.DotNet.XML;


namespace PelteRa.Models.Common.Relationships.Implementation
{
    /// <summary>
    /// Abstract implementation of <see cref="IElementsRelation{TType}"/> container
    /// </summary>
    /// <typeparam name="TType">Actual type of elements relation types to use</typeparam>
    internal abstract class ElementLink<TType> :
        OwnedElement<TType, IDocument>, IElementsRelation<TType>, IDocumentElementsRelation, IResolvableTargetElementsRelation
        where TType : IElementsRelationType
    {
        #region Structural constants

        /// <summary>
        /// Attribute holding the local id of the owning documents relation; it is required on load.
        /// </summary>
        private const string DOCS_LINK_ID_ATTRNAME = "doc-link-id";
        /// <summary>
        /// Attribute holding the target's local id; it is required on load.
        /// </summary>
        private const string TARGET_ID_ATTRNAME = "target-id";

        #endregion


        #region Construction

        /// <summary>
        /// Constructor for creating a new elements relation
        /// </summary>
        /// <param name="type">Elements relation type of the new relation</param>
        /// <param name="documentsRelation">Owning documents relation</param>
        /// <param name="source">Source item of the new relation</param>
        /// <param name="targetId">Not-resolved target element local id of the new relation</param>
        protected ElementLink(TType type, IDocumentsRelation documentsRelation,
            IElement source, LocalId targetId) :
            base(type, initializeAttributes: true, documentsRelation.Source)
        {
            TargetId = targetId;
            Source = source;
            // The cast throws InvalidCastException if the given relation does not implement
            // IDocumentsRelationInternal.
            m_documentsRelation = (IDocumentsRelationInternal)documentsRelation;
            // Only this constructor sets IsNew; a link loaded from XML keeps it false.
            IsNew = true;
        }

        /// <summary>
        /// Constructor for loading an elements relation from serialized data
        /// </summary>
        /// <param name="sourceXElement">Serialized data</param>
        /// <param name="type">Preprocessed elements relation type of the new relation</param>
        /// <param name="document">The document owning the source item to relate</param>
        /// <param name="source">the source item of the new relation</param>
        protected ElementLink(XElement sourceXElement, TType type, IDocument document, IElement source) :
            base(sourceXElement, type, document)
        {
            TargetId = LoadTargetIdFrom(sourceXElement);
            Source = source;
            // The documents relation is looked up in the document during construction, so it must
            // already be locatable there at that point.
            m_documentsRelation = GetDocumentsRelation(sourceXElement, document);
        }

        #endregion


        #region IElementsRelation implementation

        /// <inheritdoc/>
        public IElement? Source { get; }

        /// <inheritdoc/>
        public IElement? Target
        {
            get =>
                m_target;
            private set
            {
                // Equal assignments raise no notification.
                if (Equals(m_target, value))
                    return;

                m_target = value;
                OnPropertyChanged(nameof(Target));
            }
        }

        /// <inheritdoc/>
        public LocalId TargetId { get; }

        /// <inheritdoc/>
        public IDocumentsRelation DocumentsRelation =>
            m_documentsRelation;

        /// <summary>
        /// Read-only view of the issue list; ResolveTarget, DetachTarget and DoResolveTarget clear
        /// it before adding, so it holds at most one issue at a time.
        /// </summary>
        public IObservableReadOnlyCollection<IIssueInfo> Issues =>
            m_issues;

        public bool IsNew { get; }

        /// <inheritdoc/>
        public void ResolveTarget(ILocalLocater localLocater)
        {
            // An already resolved link is left as is, so repeated calls never register the
            // incoming relation twice.
            if (Target != null)
                return;

            // On failure this leaves Target null, and DoResolveTarget has already recorded the
            // reason as an issue.
            Target = DoResolveTarget(localLocater);

            if (Target != null)
            {
                // A successful resolve removes issues left by earlier failures or by a broken
                // detach.
                m_issues.Clear();
            }

            // The back reference is registered only when the resolved target implements
            // IIncomingElementsRelationsHolder; a null target never matches.
            if (Target is IIncomingElementsRelationsHolder targetHolder)
            {
                targetHolder.RegisterIncomingRelation(this);
            }
        }

        /// <inheritdoc/>
        public void DetachTarget(bool isTargetBroken)
        {
            // The link is unregistered before Target is cleared, while the holder can still be
            // reached.
            if (Target is IIncomingElementsRelationsHolder holder)
            {
                holder.UnregisterIncomingRelation(this);
            }

            Target = null;
            m_issues.Clear();

            // Only a broken target leaves a warning; a plain detach ends with no issues.
            if (isTargetBroken)
            {
                m_issues.Add(new IssueInfo(EIssueSeverity.Warning, "Broken relation",
                    "Target document not available"));
            }
        }

        #endregion


        #region Internal methods

        /// <summary>
        /// Adds this link to its documents relation; DetachFromDocumentsRelation removes it again.
        /// </summary>
        internal void AttachToDocumentsRelation()
        {
            m_documentsRelation.RegisterElementsRelation(this);
        }

        internal void DetachFromDocumentsRelation()
        {
            m_documentsRelation.UnregisterElementsRelation(this);
        }

        #endregion


        #region Overridables

        /// <summary>
        /// Writes the base content first, then the two id attributes.
        /// </summary>
        protected void DoSaveTo(XElement targetXElement)
        {
            base.DoSaveTo(targetXElement);

            // we use only local ids, for the project to be portable
            if (Target == null)
            {
                // While unresolved, the id from construction or load is written back unchanged, so
                // a broken link keeps its target across a save and reload.
                targetXElement.SetAttributeValue(TARGET_ID_ATTRNAME, TargetId.TextValue);
            }
            else
            {
                // NOTE: target is clearly unique (otherwise we wouldn't be able to produce a link)
                targetXElement.SetAttributeValue(TARGET_ID_ATTRNAME, LocalId.Build(Target).TextValue);
            }
            // The documents relation id is rebuilt on each save; GetDocumentsRelation reads it
            // back on load.
            targetXElement.SetAttributeValue(DOCS_LINK_ID_ATTRNAME, LocalId.Build(DocumentsRelation).TextValue);
        }

        #endregion


        #region Implementation

        private static LocalId LoadTargetIdFrom(XElement sourceXElement)
        {
            string targetLocalId = sourceXElement.MandatoryAttribute(TARGET_ID_ATTRNAME, isPositionalInfo: false);

            // Any failure turning the text into a LocalId is rethrown as an
            // XmlFileProcessingException for this element, with the original exception as inner
            // exception.
            try
            {
                return
                    new LocalId(targetLocalId);
            }
            catch (Exception e)
            {
                throw new XmlFileProcessingException("Error with target local identifier '" + targetLocalId + "'", sourceXElement, e);
            }
        }

        /// <summary>
        /// Returns null on every failure and records exactly one issue: an error when the locater
        /// throws, a warning when nothing is found, and an error when the object found is not an
        /// IElement.
        /// </summary>
        private IElement? DoResolveTarget(ILocalLocater localLocater)
        {
            IIdentifiable? targetProxy;

            try
            {
                targetProxy = localLocater.Locate(TargetId);
            }
            catch (Exception e)
            {
                m_issues.Clear();
                m_issues.Add(new IssueInfo(EIssueSeverity.Error,
                    $"Error locating target with local identifier '{TargetId}'", e.Message));
                return null;
            }

            if (targetProxy == null)
            {
                m_issues.Clear();
                m_issues.Add(new IssueInfo(EIssueSeverity.Warning, "Broken relation",
                    $"Target element with local identifier '{TargetId}' not found"));
                return null;
            }

            if (targetProxy is IElement targetElement)
            {
                return targetElement;
            }

            m_issues.Clear();
            m_issues.Add(new IssueInfo(EIssueSeverity.Error,
                $"Object with local identifier '{TargetId}' is not of the expected type for target"));
            return
                null;
        }

        private static IDocumentsRelationInternal GetDocumentsRelation(XElement sourceXElement,
            IDocument document)
        {
            string docsLinkId = sourceXElement.MandatoryAttribute(DOCS_LINK_ID_ATTRNAME, isPositionalInfo: false);
            LocalId docsLinkLid = new LocalId(docsLinkId);

            // Unlike the target, the documents relation must be found during loading, or loading
            // stops with an exception.
            IIdentifiable? docsLink = document.Locate(docsLinkLid);

            if (docsLink == null)
                throw new XmlFileProcessingException($"Document link with local id '{docsLinkId}' not found", sourceXElement);

            if (docsLink is IDocumentsRelationInternal internalDocsLink)
            {
                return
                    internalDocsLink;
            }

            throw new XmlFileProcessingException($"Object with local identifier '{docsLinkId}' is not a document link",
                sourceXElement);
        }

        #endregion


        #region Data

        /// <summary>
        /// Null until ResolveTarget succeeds, and null again after DetachTarget.
        /// </summary>
        private IElement? m_target;

        private readonly IDocumentsRelationInternal m_documentsRelation;

        private readonly ObservableCollection<IIssueInfo> m_issues = new ();

        #endregion
    }
}
