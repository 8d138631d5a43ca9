/*
 * Backs a tool pane that lists the git revisions touching one structured-document item and shows
 * how that item differs from the document's last approved revision. ShowForItem records the item,
 * document path and label, makes the pane visible and calls Refresh. Refresh clears both
 * collections, finds the repository root from the workspace's current project, and refills them
 * from the item history service. A change of workspace project forgets the item and refreshes,
 * which leaves the pane empty. Properties derived from the collections have no setters, so they
 * are raised by hand after every refresh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using PelteRa.Assessment.Core.StructuredDocuments;
using PelteRa.Services.Git;
using StrDocChangeKind = PelteRa.Assessment.Core.StructuredDocuments.StrDocChangeKind;
using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.WPF.Commands;

namespace PelteRa.ViewModels.ToolPanes.ItemHistory
{
    public sealed class ItemHistoryVM : ToolPaneVM
    {
        private readonly IGitService m_gitService = new GitService();
        private readonly IItemHistoryService m_itemHistoryService = new ItemHistoryService(null, null);

        /// <summary>
        /// Guid.Empty means no item is selected; HasItem and the early exit in Refresh both test
        /// for it.
        /// </summary>
        private Guid m_itemId = Guid.Empty;
        private string m_itemLabel = string.Empty;
        private string m_itemDocumentId = string.Empty;
        private string m_documentRelativePath = string.Empty;
        private ItemHistoryEntryVM m_selectedRevision;
        private bool m_showChangesSinceApproved;
        private string m_approvedSummary = string.Empty;

        public ItemHistoryVM(WorkspaceVM workspace) : base(workspace)
        {
            RefreshCommand = new DelegateCommand(Refresh);
            CloseCommand = new DelegateCommand(() => { Workspace.VersionsTool.IsVisible = false; });
            // This subscription is removed in Dispose; until then the workspace keeps a reference
            // to this view model.
            Workspace.PropertyChanged += OnWorkspacePropertyChanged;
        }

        public override string Title => "Item History";
        public override string ContentId => Title;

        public string ItemLabel
        {
            get => m_itemLabel;
            private set
            {
                // The ordinal comparison suppresses notifications when the value is unchanged, as
                // the other string setters here also do.
                if (string.Equals(m_itemLabel, value, StringComparison.Ordinal)) { return; }
                m_itemLabel = value;
                OnPropertyChanged(nameof(ItemLabel));
            }
        }

        /// <summary>Document ID of the item, derived from its GUID.</summary>
        public string ItemId
        {
            get => m_itemDocumentId;
            private set
            {
                if (string.Equals(m_itemDocumentId, value, StringComparison.Ordinal)) { return; }
                m_itemDocumentId = value;
                OnPropertyChanged(nameof(ItemId));
            }
        }

        public string DocumentRelativePath
        {
            get => m_documentRelativePath;
            private set
            {
                if (string.Equals(m_documentRelativePath, value, StringComparison.Ordinal)) { return; }
                m_documentRelativePath = value;
                OnPropertyChanged(nameof(DocumentRelativePath));
            }
        }

        public ObservableCollection<ItemHistoryEntryVM> Revisions { get; } = new ObservableCollection<ItemHistoryEntryVM>();

        public ItemHistoryEntryVM SelectedRevision
        {
            get => m_selectedRevision;
            set
            {
                if (Equals(m_selectedRevision, value)) { return; }
                m_selectedRevision = value;
                OnPropertyChanged(nameof(SelectedRevision));
            }
        }

        /// <summary>
        /// HasRevisions and RevisionCount read Revisions directly and raise no change notifications
        /// of their own; RaiseCollectionDependentProperties raises them after Refresh.
        /// </summary>
        public bool HasRevisions => Revisions.Count > 0;
        public int RevisionCount => Revisions.Count;

        /// <summary>True once the panel has selected an item.</summary>
        public bool HasItem => m_itemId != Guid.Empty;

        public bool ShowChangesSinceApproved
        {
            get => m_showChangesSinceApproved;
            set
            {
                if (m_showChangesSinceApproved == value) { return; }
                m_showChangesSinceApproved = value;
                OnPropertyChanged(nameof(ShowChangesSinceApproved));
            }
        }

        /// <summary>Summary of the item's state since the document was last approved.</summary>
        public string ApprovedSummary
        {
            get => m_approvedSummary;
            private set
            {
                if (string.Equals(m_approvedSummary, value, StringComparison.Ordinal)) { return; }
                m_approvedSummary = value;
                OnPropertyChanged(nameof(ApprovedSummary));
            }
        }

        public ObservableCollection<AttributeChangeVM> ApprovedChanges { get; } = new ObservableCollection<AttributeChangeVM>();
        public bool HasApprovedChanges => ApprovedChanges.Count > 0;

        public ICommand RefreshCommand { get; }
        public ICommand CloseCommand { get; }

        /// <summary>Shows history for <paramref name="itemId"/> in the given document.</summary>
        public void ShowForItem(Guid itemId, string documentRelativePath, string itemLabel)
        {
            m_itemId = itemId;
            DocumentRelativePath = documentRelativePath;
            ItemId = StrDocItemId.ToDocumentId(itemId);
            // A null, empty or whitespace label falls back to the document ID, so the header is
            // never blank while an item is shown.
            ItemLabel = string.IsNullOrWhiteSpace(itemLabel) ? ItemId : itemLabel;

            // The pane is made visible before Refresh runs, so an error dialog from loading
            // appears with the pane already open.
            IsVisible = true;

            Refresh();
        }

        public void Refresh()
        {
            Revisions.Clear();
            ApprovedChanges.Clear();
            ApprovedSummary = string.Empty;

            string repoRoot = GetCurrentRepoPath();
            // Without a repository, an item or a document path there is nothing to query. The
            // collections were already cleared above, and bindings are still notified so the pane
            // shows as empty.
            if (repoRoot == null || m_itemId == Guid.Empty || string.IsNullOrEmpty(DocumentRelativePath))
            {
                RaiseCollectionDependentProperties();
                return;
            }

            try
            {
                IReadOnlyList<ItemHistoryEntry> history = m_itemHistoryService.GetItemHistory(repoRoot, DocumentRelativePath, m_itemId, 100);
                // Each entry is numbered from 1 in the order the service returns it.
                int index = 1;
                foreach (ItemHistoryEntry entry in history)
                {
                    Revisions.Add(new ItemHistoryEntryVM(entry, index));
                    index++;
                }

                // Approved changes load only after the history query succeeds. An exception from
                // either call shows a dialog and leaves whatever entries were added before it.
                LoadApprovedChanges(repoRoot);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to load item history:\n" + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // This runs after both success and failure, so counts and flags match the collections
            // as they now stand.
            RaiseCollectionDependentProperties();
        }

        protected override void Dispose(bool disposing)
        {
            // The unsubscribe sits outside the disposing check, so it happens on either dispose
            // path.
            Workspace.PropertyChanged -= OnWorkspacePropertyChanged;

            if (disposing)
            {
                Revisions.Clear();
                ApprovedChanges.Clear();
            }

            base.Dispose(disposing);
        }

        private string GetCurrentRepoPath()
        {
            // Only an IProject yields a repository root; any other current project gives null,
            // which Refresh treats as no repository.
            if (Workspace.CurrentProject is Models.Projects.IProject project)
            {
                return m_gitService.DiscoverRepositoryRoot(project.ContainerFullPath);
            }
            return null;
        }

        private void LoadApprovedChanges(string repoRoot)
        {
            ItemApprovedDelta delta = m_itemHistoryService.GetChangesSinceApproved(repoRoot, DocumentRelativePath, m_itemId);
            // There are three outcomes: no approved revision, an unchanged item, or a change whose
            // attribute differences are listed.
            if (!delta.Approved)
            {
                ApprovedSummary = "This document has no approved revision to compare against.";
            }
            else if (!delta.HasChanges)
            {
                ApprovedSummary = "This item is unchanged since the document was last approved.";
            }
            else
            {
                // Each attribute change from the delta is wrapped for display. This happens only
                // when there are changes, so ApprovedChanges stays empty in the other two cases.
                foreach (AttributeChangeVM change in delta.AttributeChanges.Select(c => new AttributeChangeVM(c)))
                {
                    ApprovedChanges.Add(change);
                }

                string summaryWord;
                // Added and Removed get their own word, and every other kind reads as "changed".
                // For example, Removed gives "This item was removed since the document was last
                // approved."
                switch (delta.Kind)
                {
                    case StrDocChangeKind.Added:
                        summaryWord = "added";
                        break;
                    case StrDocChangeKind.Removed:
                        summaryWord = "removed";
                        break;
                    default:
                        summaryWord = "changed";
                        break;
                }
                ApprovedSummary = $"This item was {summaryWord} since the document was last approved.";
            }

            // The ApprovedSummary setter notifies only when the value differs. HasApprovedChanges
            // has no setter, so it must be raised here after the collection is filled.
            OnPropertyChanged(nameof(ApprovedSummary));
            OnPropertyChanged(nameof(HasApprovedChanges));
        }

        private void RaiseCollectionDependentProperties()
        {
            OnPropertyChanged(nameof(HasRevisions));
            OnPropertyChanged(nameof(RevisionCount));
            OnPropertyChanged(nameof(HasApprovedChanges));
            OnPropertyChanged(nameof(ItemLabel));
            OnPropertyChanged(nameof(ItemId));
            OnPropertyChanged(nameof(DocumentRelativePath));
            OnPropertyChanged(nameof(ApprovedSummary));
        }

        private void OnWorkspacePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change of current project matters here, because a different project can mean
            // a different repository and document set.
            if (e.PropertyName == nameof(WorkspaceVM.CurrentProject))
            {
                m_itemId = Guid.Empty;
                DocumentRelativePath = string.Empty;
                ItemId = string.Empty;
                ItemLabel = string.Empty;
                // With the item ID now empty, Refresh takes its early exit: it clears both
                // collections and notifies the bindings, leaving the pane blank until ShowForItem
                // is called again.
                Refresh();
            }
        }
    }
}
