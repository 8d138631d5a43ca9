/*
 * Hosts six version-control panes as tabs, all built with the same workspace, with pending changes
 * in front at first. Each Show method makes this pane and the chosen tab visible, puts that tab in
 * front and activates the pane. The file-history, item-history and activity-log variants then hand
 * their arguments to that tab. Disposing with disposing = true disposes each child pane before the
 * base class.
 */
using System;
using PelteRa.ViewModels.ToolPanes.ActivityLog;
using PelteRa.ViewModels.ToolPanes.Baselines;
using PelteRa.ViewModels.ToolPanes.CommitHistory;
using PelteRa.ViewModels.ToolPanes.FileHistory;
using PelteRa.ViewModels.ToolPanes.ItemHistory;
using PelteRa.ViewModels.ToolPanes.PendingChanges;

namespace PelteRa.ViewModels.ToolPanes
{
    /// <summary>
    /// The Versions tool pane: hosts the version-control panes (pending changes, version history,
    /// baselines, file history, item history and the activity log) as tabs. Each Show method makes
    /// this pane visible and brings the matching tab to the front.
    /// </summary>
    public sealed class VersionsToolVM : ToolPaneVM
    {
        private ToolPaneVM m_selectedPane;

        public VersionsToolVM(WorkspaceVM workspace) : base(workspace)
        {
            Changes = new PendingChangesVM(workspace);
            History = new CommitHistoryVM(workspace);
            Baselines = new BaselinesVM(workspace);
            FileHistory = new FileHistoryVM(workspace);
            ItemHistory = new ItemHistoryVM(workspace);
            ActivityLog = new ActivityLogVM(workspace);
            // The field is set directly, so the constructor raises no SelectedPane notification.
            m_selectedPane = Changes;
        }

        public override string Title => "Versions";

        public override string ContentId => Title;

        public PendingChangesVM Changes { get; }

        public CommitHistoryVM History { get; }

        public BaselinesVM Baselines { get; }

        public FileHistoryVM FileHistory { get; }

        public ItemHistoryVM ItemHistory { get; }

        public ActivityLogVM ActivityLog { get; }

        /// <summary>
        /// The tab shown in front.
        /// </summary>
        public ToolPaneVM SelectedPane
        {
            get => m_selectedPane;
            set
            {
                // Compared by reference, so selecting the tab already in front raises no
                // notification.
                if (ReferenceEquals(m_selectedPane, value)) return;
                m_selectedPane = value;
                OnPropertyChanged(nameof(SelectedPane));
            }
        }

        public void ShowChanges()
        {
            Show(Changes);
        }

        public void ShowHistory()
        {
            Show(History);
        }

        public void ShowBaselines()
        {
            Show(Baselines);
        }

        public void ShowFileHistory(string fullPath, bool isFolder)
        {
            Show(FileHistory);
            // The tab is made visible and put in front before it is given the path to show.
            FileHistory.ShowForPath(fullPath, isFolder);
        }

        public void ShowItemHistory(Guid itemId, string documentRelativePath, string itemLabel)
        {
            Show(ItemHistory);
            ItemHistory.ShowForItem(itemId, documentRelativePath, itemLabel);
        }

        public void ShowActivityLog(string fileName)
        {
            Show(ActivityLog);
            ActivityLog.ShowForFile(fileName);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Each child is created in the constructor and owned here, so each is disposed
                // exactly once, and only on an explicit dispose.
                Changes.Dispose();
                History.Dispose();
                Baselines.Dispose();
                FileHistory.Dispose();
                ItemHistory.Dispose();
                ActivityLog.Dispose();
            }
            base.Dispose(disposing);
        }

        private void Show(ToolPaneVM pane)
        {
            // IsVisible and IsActive are set on every call; SelectedPane notifies only when the
            // tab actually changes.
            IsVisible = true;
            pane.IsVisible = true;
            SelectedPane = pane;
            IsActive = true;
        }
    }
}
