using System.Linq;
using PelteRa.Models.Common.Relationships;
using PelteRa.Models.Issues;
using PelteRa.ViewModels.Common.EditionContexts;
using PelteRa.ViewModels.Common.Errors;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows.Input;
using Utilities.DotNet.WPF.Commands;
using PelteRa.Models.Common.Elements;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Components.StructuredDocuments.Items;
using PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.Relations.Actions;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.Relations
{
    /// <summary>
    /// Models a single link (i.e. relation) that (language) traceability tools show under a
    /// <see cref="LinksDocumentGroupVM" />.
    /// </summary>
    public sealed class LinkVM : NestedEditionContextWithErrorManager, ILinksGroupChild
    {
        #region Accessors

        /// <summary>
        /// Text of element
        /// </summary>
        public string Name
        {
            get
            {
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

        /// <summary>
        /// Element textual information (to be shown in a tooltip)
        /// </summary>
        public string Tooltip => ErrorManager.HighestSeverityError?.LocalDescription;

        /// <summary>
        /// Backing direct relation that owns the target is outgoing relation
        /// </summary>
        public ELinksDirection Direction { get; }

        private bool m_isExpanded;

        /// <summary>
        /// Expanded state of link
        /// </summary>
        public bool IsExpanded
        {
            get { return m_isExpanded; }
            set
            {
                if (m_isExpanded == value)
                    return;

                m_isExpanded = value;
                OnPropertyChanged(nameof(IsExpanded));
            }
        }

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
                OnIsErrorsPublicationBlockedChanged();
                OnPropertyChanged(nameof(IsErrorsPublicationBlocked));
            }
        }

        /// <summary>
        /// Remove link from source element
        /// </summary>
        public ICommand RemoveLinkCommand { get; }

        /// <summary>
        /// Allow to naviguate to remote element
        /// </summary>
        public IDelegateCommand GoToRemoteElementCommand { get; }

        /// <summary>
        /// Gets the actual model relation used here.
        /// </summary>
        internal IElementsRelation Relation { get; }

        #endregion

        #region External processing

        /// <summary>
        /// Builds a new instance of the <see cref="LinkVM" /> class.
        /// </summary>
        /// <param name="relation">
        /// The value that will be assigned to the <see cref="Relation" /> property.
        /// </param>
        /// <param name="direction">
        /// The value that will be assigned to the <see cref="Direction" /> property.
        /// </param>
        /// <param name="parentEditionContext">
        /// The value that will be assigned to the <see cref="NestedEditionContext.ParentEditionContext" />
        /// property.
        /// </param>
        internal static LinkVM Create(
            IElementsRelation relation,
            ELinksDirection direction,
            IEditionContextContainer parentEditionContext)
        {
            return new LinkVM(relation, direction)
            {
                ParentEditionContext = parentEditionContext,
            };
        }

        #endregion

        /// <summary>
        /// Performs the actual instance initialization of the <see cref="LinkVM" /> class.
        /// </summary>
        /// <param name="relation"> The value that will be assigned to the <see cref="Relation" /> property. </param>
        /// <param name="direction"> The value that will be assigned to the <see cref="Direction" /> property. </param>
        private LinkVM(IElementsRelation relation, ELinksDirection direction)
        {
            Relation = relation;
            Direction = direction;

            //Only outgoing relation can be removed
            if (direction == ELinksDirection.Outgoing)
                RemoveLinkCommand = new DelegateCommand(OnRemoveLink);

            // RemoveLinkCommand stays null for incoming links, so bindings must tolerate a null
            // command.
            GoToRemoteElementCommand = new DelegateCommand(OnGoToRemoteElement, CanGoToRemoteElement);
            // Existing issues are imported first. Later issues come through CollectionChanged.
            ProcessAddedModelIssues(relation.Issues);
            Relation.Issues.CollectionChanged += OnIssuesCollectionChangedEvent;
        }

        protected override void Dispose(bool disposing)
        {
            if (Relation != null)
            {
                Relation.Issues.CollectionChanged -= OnIssuesCollectionChangedEvent;
            }
            base.Dispose(disposing);
        }

        /// <inheritdoc/>
        private protected override void OnErrorsUpdated()
        {
            OnPropertyChanged(nameof(Tooltip));
            base.OnErrorsUpdated();
        }

        #region Actions

        private void OnRemoveLink()
        {
            // These casts assume an outgoing relation whose Source is a structured document item.
            // A relation of any other kind throws InvalidCastException.
            ActionManager.RegisterAndDo(new RemoveOutgoingLinkAction(
                (IStructuredDocumentItem)Relation.Source,
                (IStructuredDocumentItemRelation)Relation));
        }

        private void OnGoToRemoteElement()
        {
            if (Direction == ELinksDirection.Outgoing)
            {
                // A target that is missing or is not an IElement makes the command do nothing.
                if (Relation.Target is IElement target)
                {
                    DocumentPane.Workspace.ProjectTool.BringIntoView(GlobalId.Build(target));
                }
            }
            else
            {
                DocumentPane.Workspace.ProjectTool.BringIntoView(GlobalId.Build(Relation.Source));
            }
        }

        private bool CanGoToRemoteElement()
        {
            // Incoming links are always navigable. Outgoing links need a non-null Target, and the
            // command is re-evaluated after every issue change.
            return Direction == ELinksDirection.Incoming
                || Relation.Target != null;
        }

        #endregion

        #region get names

        private string OutgoingName
        {
            get
            {
                if (Relation.Target is IElement target)
                {
                    var name = target.Overview;
                    if (string.IsNullOrEmpty(name))
                        return "Link to element";
                    else
                        return name;
                }
                return "Link to an element that has not been found";
            }
        }

        private string IncomingName
        {
            get
            {
                // Relation.Source is dereferenced without a check, so incoming relations must
                // always have a source.
                var name = Relation.Source.Overview;
                if (string.IsNullOrEmpty(name))
                    return "Link from element";
                return name;
            }
        }

        #endregion

        #region Issue processing

        /// <summary>
        /// Processes a change to the model relation issues.
        /// </summary>
        /// <param name="modelIssues"> The issues to process. </param>
        private void ProcessAddedModelIssues(IEnumerable<IIssueInfo> modelIssues)
        {
            foreach (var issue in modelIssues)
            {
                string desc;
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
        /// Processes a change to the model relation issues.
        /// </summary>
        /// <param name="modelIssues"> The issues to process. </param>
        private void ProcessRemovedModelIssues(IEnumerable<IIssueInfo> modelIssues)
        {
            foreach (var issue in modelIssues)
            {
                ErrorManager.RemoveErrorByTag(null, issue);
            }
        }

        /// <inheritdoc cref="IEditionContext.BringIntoView"/>
        private void BringIntoView()
        {
            ParentEditionContext.BringIntoView(this);
        }

        /// <summary>
        /// Handles the collection change event.
        /// </summary>
        /// <param name="sender"> The source of the event. </param>
        /// <param name="e"> An object that contains the event data. </param>
        private void OnIssuesCollectionChangedEvent(object sender, NotifyCollectionChangedEventArgs e)
        {
            // A Reset gives no item lists, so the mirrored errors are rebuilt from the model's current
            // issues. Replace and Move remove the old items and add the new ones.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                ErrorManager.ClearErrors(null);
                ProcessAddedModelIssues(Relation.Issues);
            }
            if (e.OldItems != null)
            {
                ProcessRemovedModelIssues(e.OldItems.Cast<IIssueInfo>());
            }
            if (e.NewItems != null)
            {
                ProcessAddedModelIssues(e.NewItems.Cast<IIssueInfo>());
            }

            // Issue changes can go along with the target being resolved or lost, so the command's
            // enabled state is refreshed.
            GoToRemoteElementCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Manage error as top-level grouped errors if ErrorsPublicationBlocked state changed
        /// </summary>
        private void OnIsErrorsPublicationBlockedChanged()
        {
            // A null DocumentPane keeps errors local while the parent group already reports them.
            // Clearing the block republishes them to the pane.
            if (IsErrorsPublicationBlocked)
            {
                ErrorManager.DocumentPane = null;
            }
            else
            {
                ErrorManager.DocumentPane = DocumentPane;
            }
        }

        #endregion
    }
}
