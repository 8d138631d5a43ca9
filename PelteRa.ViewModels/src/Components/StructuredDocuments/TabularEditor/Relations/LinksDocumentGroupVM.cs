using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using PelteRa.Models.Common.Documents;
using PelteRa.Models.Common.Relationships;
using PelteRa.Models.Issues;
using PelteRa.ViewModels.Common.EditionContexts;
using PelteRa.ViewModels.Common.Errors;
using Utilities.DotNet;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.Relations
{
    /// <summary>
    /// Models all links from/to a same source that (language) traceability tools show under its own section
    /// (links to/from a same document, for instance). A single link is depicted by the <see cref="LinkVM" />
    /// type.
    /// </summary>
    public sealed class LinksDocumentGroupVM : LinksGroupVM, ILinksGroupChild
    {
        #region Accessors

        /// <inheritdoc/>
        public override string Name
        {
            get
            {
                // Only Outgoing and Incoming are handled. Any other direction value throws as soon
                // as the name is read by a binding.
                switch (Direction)
                {
                    case ELinksDirection.Outgoing:
                        return OutgoingName;
                    case ELinksDirection.Incoming:
                        return IncomingName;
                    default:
                        throw new NotSupportedException();
                }
            }
        }

        /// <inheritdoc/>
        public override string Tooltip => ErrorManager.HighestSeverityError?.LocalDescription;

        private bool m_isErrorsPublicationBlocked;

        /// <inheritdoc/>
        public bool IsErrorsPublicationBlocked
        {
            get { return m_isErrorsPublicationBlocked; }
            set
            {
                if (m_isErrorsPublicationBlocked == value)
                    return;

                m_isErrorsPublicationBlocked = value;
                OnPropertyChanged(nameof(IsErrorsPublicationBlocked));
            }
        }

        /// <summary>
        /// Gets the actual model documents relation used here.
        /// </summary>
        internal IDocumentsRelation DocumentsRelation { get; }

        #endregion

        #region External processing

        /// <summary>
        /// Builds a new instance of the <see cref="LinksDocumentGroupVM" /> class.
        /// </summary>
        /// <param name="documentsRelation">
        /// The value that will be assigned to the <see cref="DocumentsRelation" /> property.
        /// </param>
        /// <param name="direction">
        /// The value that will be assigned to the <see cref="LinksGroupVM.Direction" /> property.
        /// </param>
        /// <param name="parentEditionContext">
        /// The value that will be assigned to the <see cref="NestedEditionContext.ParentEditionContext" />
        /// property.
        /// </param>
        internal static LinksDocumentGroupVM Create(
              IDocumentsRelation documentsRelation,
            ELinksDirection direction,
            IEditionContextContainer parentEditionContext)
        {
            return new LinksDocumentGroupVM(documentsRelation, direction)
            {
                ParentEditionContext = parentEditionContext,
            };
        }

        /// <summary>
        /// Adds <paramref name="link"/> to this links group (<see cref="LinksGroupVM.Children"/>).
        /// </summary>
        /// <param name="link"> The link to add to the children collection. </param>
        internal void AddLink(LinkVM link)
        {
            AddChild(link);
        }

        /// <summary>
        /// Removes <paramref name="link"/> from this links group (<see cref="LinksGroupVM.Children"/>).
        /// </summary>
        /// <param name="link"> The link to remove from the children collection. </param>
        internal void RemoveLink(LinkVM link)
        {
            RemoveChild(link);
        }

        /// <summary>
        /// Navigates this link group (<see cref="LinksGroupVM.Children"/>) and returns the <see cref="LinkVM" />
        /// child whose <see cref="LinkVM.Relation"/> property equals <paramref name="relation"/> by reference, or
        /// null if none is found.
        /// </summary>
        /// <param name="relation"> The relation to use for the comparison. </param>
        internal LinkVM GetLink(IElementsRelation relation)
        {
            return Children.Cast<LinkVM>().FirstOrDefault(l => l.Relation == relation);
        }

        #endregion

        /// <summary>
        /// Performs the actual instance initialization of the <see cref="LinksDocumentGroupVM" /> class.
        /// </summary>
        /// <param name="documentsRelation">
        /// The value that will be assigned to the <see cref="DocumentsRelation" /> property.
        /// </param>
        /// <param name="direction">
        /// The value that will be assigned to the <see cref="LinksGroupVM.Direction" /> property.
        /// </param>
        private LinksDocumentGroupVM(IDocumentsRelation documentsRelation, ELinksDirection direction)
            : base(direction)
        {
            DocumentsRelation = documentsRelation;

            // Issues that already exist are imported before subscribing. Issues added afterwards
            // arrive through the CollectionChanged handler.
            ProcessAddedModelIssues(documentsRelation.Issues);

            documentsRelation.PropertyChanged += OnDocumentsRelationPropertyChangedEvent;
            documentsRelation.Issues.CollectionChanged += OnIssuesCollectionChangedEvent;
        }

        protected override void Dispose(bool disposing)
        {
            // The null check covers Dispose being reached on an instance whose constructor did not
            // finish assigning DocumentsRelation.
            if (DocumentsRelation != null)
            {
                DocumentsRelation.PropertyChanged -= OnDocumentsRelationPropertyChangedEvent;
                DocumentsRelation.Issues.CollectionChanged -= OnIssuesCollectionChangedEvent;
            }
            base.Dispose(disposing);
        }

        /// <inheritdoc/>
        private protected override void OnErrorsUpdated()
        {
            // Tooltip is derived from the error manager, so it must be re-raised whenever the
            // errors change.
            OnPropertyChanged(nameof(Tooltip));
            base.OnErrorsUpdated();
        }

        /// <summary>
        /// Processes a change to the model documents relation issues.
        /// </summary>
        /// <param name="modelIssues"> The issues to process. </param>
        private void ProcessAddedModelIssues(IEnumerable<IIssueInfo> modelIssues)
        {
            foreach (var issue in modelIssues)
            {
                string desc;
                // For example, Description "Missing target" with DetailedInfo "abc.doc" gives
                // "Missing target: abc.doc". With no detail, only the description is used.
                if (!string.IsNullOrEmpty(issue.DetailedInfo))
                    desc = $"{issue.Description}: {issue.DetailedInfo}";
                else
                    desc = issue.Description;

                var error = new DocumentErrorInfo(
                    ErrorManager,
                    issue.Severity,
                    issue.Description,
                    desc,
                    BringIntoView,
                    issue.DetailedInfo,
                    issue);
                ErrorManager.AddError(null, error);
            }
        }

        /// <summary>
        /// Processes a change to the model documents relation issues.
        /// </summary>
        /// <param name="modelIssues"> The issues to process. </param>
        private void ProcessRemovedModelIssues(IEnumerable<IIssueInfo> modelIssues)
        {
            foreach (var issue in modelIssues)
            {
                // Removal matches on the tag given in ProcessAddedModelIssues, so the issue
                // instance must be the same object that was added.
                ErrorManager.RemoveErrorByTag(null, issue);
            }
        }

        /// <inheritdoc cref="IEditionContext.BringIntoView"/>
        private void BringIntoView()
        {
            // This asks the parent to expand and scroll to this group. The parent chain then
            // forwards the request upward.
            ParentEditionContext.BringIntoView(this);
        }

        #region Event processing

        private void OnDocumentsRelationPropertyChangedEvent(object sender, PropertyChangedEventArgs e)
        {
            // Name depends only on the relation name and on the file path for this group's
            // direction. Changes to the path for the other direction are ignored.
            if (e.PropertyName == nameof(DocumentsRelation.Name) ||
                (e.PropertyName == nameof(DocumentsRelation.TargetFilePath) && Direction == ELinksDirection.Outgoing) ||
                (e.PropertyName == nameof(DocumentsRelation.SourceFilePath) && Direction == ELinksDirection.Incoming))
            {
                OnPropertyChanged(nameof(Name));
            }
        }

        private void OnIssuesCollectionChangedEvent(object sender, NotifyCollectionChangedEventArgs e)
        {
            // A Reset gives no item lists, so the mirrored errors are rebuilt from the model's current
            // issues. Replace and Move remove the old items and add the new ones.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                ErrorManager.ClearErrors(null);
                ProcessAddedModelIssues(DocumentsRelation.Issues);
                return;
            }

            if (e.OldItems != null)
            {
                ProcessRemovedModelIssues(e.OldItems.Cast<IIssueInfo>());
            }
            if (e.NewItems != null)
            {
                ProcessAddedModelIssues(e.NewItems.Cast<IIssueInfo>());
            }
        }

        #endregion

        #region Get names

        private string OutgoingName
        {
            get
            {
                // For example, target "a.req" with name "X" gives "Relations to 'a.req' ['X']". An
                // empty or null name drops the bracketed suffix.
                return string.IsNullOrEmpty(DocumentsRelation.Name)
                    ? OutgoingTargetDescription
                    : OutgoingTargetDescription + $" ['{DocumentsRelation.Name}']";
            }
        }

        private string OutgoingTargetDescription
        {
            get
            {
                // A null TargetFilePath means the target document was not resolved.
                if (DocumentsRelation.TargetFilePath != null)
                    return $"Relations to '{DocumentsRelation.TargetFilePath}'";

                return "Relations to a document that has not been found";
            }
        }

        private string IncomingName
        {
            get
            {
                return string.IsNullOrEmpty(DocumentsRelation.Name)
                    ? IncomingTargetDescription
                    : IncomingTargetDescription + $" ['{DocumentsRelation.Name}']";
            }
        }

        /// <summary>
        /// SourceFilePath has no null fallback, so a null path shows as "Relations from ''".
        /// </summary>
        private string IncomingTargetDescription => $"Relations from '{DocumentsRelation.SourceFilePath}'";

        #endregion
    }
}
