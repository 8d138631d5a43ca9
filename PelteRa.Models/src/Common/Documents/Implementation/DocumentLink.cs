/*
 * A named link from a source document to a target document known only by its ReferenceId, grouping
 * the element-level relations that run between the two documents. The link starts without a
 * target. ResolveTarget either asks a global locater for the document or accepts a given document
 * whose unique id matches. DoResolveTarget then moves the file-path subscription and the
 * incoming-relation registration from the old target to the new one. Every resolve or detach ends
 * in DoResolveElementRelations, which rebuilds the Issues list and resolves or detaches each
 * resolvable member relation against the current target.
 */
using PelteRa.Models.Common.Elements;
using PelteRa.Models.Common.Grouping.Implementation;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Common.Naming.Implementation;
using PelteRa.Models.Common.Relationships;
using PelteRa.Models.Issues;
using PelteRa.Models.Issues.Implementation;
using PelteRa.Models.Projects;
using System;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using Utilities.DotNet;
using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.Exceptions;
using Utilities.DotNet.XML;

namespace PelteRa.Models.Common.Documents.Implementation
{
    internal sealed class DocumentLink : ElementsGroup<IDocumentsRelationType, IDocumentElementsRelation>, IDocumentsRelationInternal
    {
        #region Fields

        private readonly NamedObjectWithDescription m_nameAndDescription;
        /// <summary>
        /// Holds the link's current problems; it is cleared before each refill, so as the code
        /// stands it holds at most one entry: a locate error or a broken-link warning.
        /// </summary>
        private readonly ObservableCollection<IIssueInfo> m_issues = new ObservableCollection<IIssueInfo>();

        #endregion

        #region Constructors

        private DocumentLink(IDocumentsRelationType type, IDocument sourceDocument, ReferenceId targetDocumentId, string name, string? description) :
            base(type, sourceDocument)
        {
            m_nameAndDescription = new NamedObjectWithDescription(name, description, isNameOptional: false);
            TargetId = targetDocumentId;
            // Keeps SourceFilePath notifications current when the source file moves; the handler
            // is removed again in Dispose.
            Source!.File.PropertyChanged += OnSourceFilePropertyChangedEvent;
        }

        private DocumentLink(IDocumentsRelationType type, IDocument sourceDocument, XElement sourceXElement) :
            base(sourceXElement, type, sourceDocument)
        {
            m_nameAndDescription = new NamedObjectWithDescription(sourceXElement, isNameOptional: false);
            TargetId = ReferenceId.Parse(sourceXElement.MandatoryAttribute(TARGET_ID_ATTRNAME));
            DoLoadFrom(sourceXElement);
            Source!.File.PropertyChanged += OnSourceFilePropertyChangedEvent;
        }

        #endregion

        #region Properties

        public string Name
        {
            get => m_nameAndDescription.Name;
            set
            {
                // Ordinal comparison means a change in letter case alone counts as a rename;
                // TraceInfo is also notified because it embeds the name.
                if (string.Equals(Name, value, StringComparison.Ordinal))
                    return;

                m_nameAndDescription.Name = value;
                OnPropertyChanged(nameof(Name));
                OnPropertyChanged(nameof(TraceInfo));
            }
        }

        public string? Description
        {
            get => m_nameAndDescription.Description;
            set
            {
                if (string.Equals(Description, value, StringComparison.Ordinal))
                    return;

                m_nameAndDescription.Description = value;
                OnPropertyChanged(nameof(Description));
            }
        }

        public IDocument Source => Document;

        private IDocument? m_target;

        public IDocument? Target
        {
            get => m_target;
            private set
            {
                // Only DoResolveTarget assigns this, and TargetFilePath is notified too because it
                // is derived from the target.
                if (Equals(m_target, value))
                    return;

                m_target = value;
                OnPropertyChanged(nameof(TargetFilePath));
                OnPropertyChanged(nameof(Target));
            }
        }

        public ReferenceId TargetId { get; }

        public IObservableReadOnlyCollection<IIssueInfo> Issues => m_issues;

        public string? SourceFilePath => Source.File.ProjectRelativePath;

        public string? TargetFilePath => Target?.File.ProjectRelativePath;

        #endregion

        #region IDocumentsRelation methods

        public bool ContainsElementsRelation(IElement source, IElement target)
        {
            // Elements are matched by reference identity, not by value equality.
            return Members.Any(m => ReferenceEquals(m.Source, source) && ReferenceEquals(m.Target, target));
        }

        public bool ContainsElementsRelation(IElement source, LocalId targetId)
        {
            // Compares the target by local id so that relations whose target element is not
            // resolved can still be found.
            return Members.Any(m => ReferenceEquals(m.Source, source) && m.TargetId.Equals(targetId));
        }

        public void RegisterElementsRelation(IDocumentElementsRelation relation)
        {
            // Registering the same instance twice does nothing, but a different instance with the
            // same source and target id throws.
            if (Members.Contains(relation))
                return;

            if (ContainsElementsRelation(relation.Source, relation.TargetId))
                throw new InvalidOperationException("The documents relation already contains an elements relation with the same source and target");

            AddMember(relation);

            // A newly added resolvable relation is brought into line with the link's current state
            // straight away, either attached to the resolved target or detached.
            if (relation is IResolvableTargetElementsRelation resolveRelation)
            {
                if (Target == null)
                    resolveRelation.DetachTarget(true);
                else
                    resolveRelation.ResolveTarget(Target);
            }
        }

        public bool UnregisterElementsRelation(IDocumentElementsRelation relation)
        {
            if (!Members.Contains(relation))
                return false;

            // Detaching before removal stops the relation from still pointing into the target
            // document once it leaves the group.
            if (relation is IResolvableTargetElementsRelation resolveRelation)
                resolveRelation.DetachTarget(false);

            return RemoveMember(relation);
        }

        public void ResolveElementRelations()
        {
            DoResolveElementRelations();
        }

        #endregion

        #region IDocumentsRelationInternal methods

        internal static DocumentLink CreateNew(IDocumentsRelationType type, IDocument sourceDocument,
            ReferenceId targetDocumentId, string name, string? description = null)
        {
            return new DocumentLink(type, sourceDocument, targetDocumentId, name, description);
        }

        internal static DocumentLink LoadFrom(XElement sourceXElement, IDocument sourceDocument)
        {
            string typeName = sourceXElement.MandatoryAttribute(TYPE_ATTRNAME);
            IDocumentsRelationType type = sourceDocument.Configuration.GetDocumentsRelationType(typeName) ??
                throw new XmlFileProcessingException("Documents relation type '" + typeName + "' not found", sourceXElement);

            return new DocumentLink(type, sourceDocument, sourceXElement);
        }

        internal void SaveTo(XElement targetElement)
        {
            DoSaveTo(targetElement);
        }

        internal void ResolveTarget(IGlobalLocater globalLocater)
        {
            IDocument? targetDocument;

            try
            {
                // If the locater throws, one Error issue is recorded and the current target and
                // members stay as they were; a null result instead goes on to DoResolveTarget and
                // produces the broken-link warning.
                targetDocument = globalLocater.LocateDocument(TargetId.UniqueId);
            }
            catch (Exception ex)
            {
                m_issues.Clear();
                m_issues.Add(new IssueInfo(EIssueSeverity.Error, $"Error locating target document with identifier '{TargetId}'", ex.Message));
                return;
            }

            DoResolveTarget(targetDocument);
        }

        internal void ResolveTarget(IDocument targetDocument)
        {
            // Documents with another unique id are ignored, so any loaded document can be offered
            // to every link.
            if (TargetId.UniqueId != targetDocument.UniqueId)
                return;

            DoResolveTarget(targetDocument);
        }

        internal void DetachTarget()
        {
            DoResolveTarget(null);
        }

        internal void DetachTarget(Guid documentId)
        {
            if (TargetId.UniqueId == documentId)
                DetachTarget();
        }

        #endregion

        #region Base class overrides

        protected override string TraceInfo => "Name: " + Name + ", " + base.TraceInfo;

        protected override string ObjectTypeId => OBJECT_TYPE_ID;

        protected override void Dispose(bool disposing)
        {
            if (Source != null)
                Source.File.PropertyChanged -= OnSourceFilePropertyChangedEvent;

            // Detaching here unregisters this link from the target document and detaches the
            // member relations before the base disposes them.
            DoResolveTarget(null);

            if (disposing)
                m_nameAndDescription.Dispose();

            base.Dispose(disposing);
        }

        #endregion

        #region Private methods

        private void DoSaveTo(XElement targetElement)
        {
            base.DoSaveTo(targetElement);
            m_nameAndDescription.SaveTo(targetElement);
            // Writes the resolved target's current ReferenceId when there is one, and otherwise
            // the id given at creation or read at load.
            targetElement.SetAttributeValue(TARGET_ID_ATTRNAME, Target?.ReferenceId.ToString() ?? TargetId.ToString());
            targetElement.SetAttributeValue(TYPE_ATTRNAME, Type.Name);
        }

        private void DoResolveTarget(IDocument? targetDocument)
        {
            // The old target must be unsubscribed and unregistered first; otherwise switching
            // targets would leave a stale handler and incoming registration. Passing the same
            // document again unregisters and re-registers it.
            if (Target != null)
            {
                Target.File.PropertyChanged -= OnTargetFilePropertyChangedEvent;
                Target.UnregisterIncomingDocumentsRelation(this);
            }

            Target = targetDocument;

            if (Target != null)
            {
                Target.File.PropertyChanged += OnTargetFilePropertyChangedEvent;
                Target.RegisterIncomingDocumentsRelation(this);
            }

            // Member relations are re-resolved even when the target did not change.
            DoResolveElementRelations();
        }

        private void DoResolveElementRelations()
        {
            m_issues.Clear();

            if (Target == null)
            {
                // With no target, Issues gets one Warning and every resolvable member is detached.
                m_issues.Add(new IssueInfo(EIssueSeverity.Warning, "Broken document relation", $"Target document with identifier '{TargetId}' not found"));
                Members.OfType<IResolvableTargetElementsRelation>().ForEach(er => er.DetachTarget(true));
            }
            else
                Members.OfType<IResolvableTargetElementsRelation>().ForEach(er => er.ResolveTarget(Target));
        }

        private void OnSourceFilePropertyChangedEvent(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IProjectItem.ProjectRelativePath))
                OnPropertyChanged(nameof(SourceFilePath));
        }

        private void OnTargetFilePropertyChangedEvent(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IProjectItem.ProjectRelativePath))
                OnPropertyChanged(nameof(TargetFilePath));
        }

        #endregion

        #region Constants

        private const string TYPE_ATTRNAME = "type";
        private const string TARGET_ID_ATTRNAME = "target-id";
        private const string OBJECT_TYPE_ID = "CDL";

        #endregion
    }
}
