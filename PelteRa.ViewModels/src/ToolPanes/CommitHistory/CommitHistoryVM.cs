using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;

using System.Windows;
using System.Windows.Input;
using PelteRa.ViewModels.Services.CommitCompare;
using PelteRa.ViewModels.Services.Export;

using PelteRa.Assessment.Core.Versioning;
using PelteRa.Models.Projects;
using PelteRa.Services.Git;
using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.Services;
using Utilities.DotNet.WPF.Commands;

namespace PelteRa.ViewModels.ToolPanes.CommitHistory
{
    /// <summary>
    /// Tool pane that displays the Git commit history in a timeline/log view.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public sealed class CommitHistoryVM : ToolPaneVM
    {
        #region Constructor Methods

        /// <summary>
        /// Initializes a new instance of the <see cref="CommitHistoryVM"/> class.
        /// </summary>
        /// <param name="workspace">The parent workspace.</param>
        public CommitHistoryVM(WorkspaceVM workspace)
            : base(workspace)
        {
            // Every command is created without a can-execute check, so each handler guards against
            // a missing selection or repository itself.
            RefreshCommand = new DelegateCommand(OnRefresh);
            CompareWithPreviousCommand = new DelegateCommand(OnCompareWithPrevious);
            CompareWithSelectedCommand = new DelegateCommand(OnCompareWithSelected);
            MarkForCompareCommand = new DelegateCommand(OnMarkForCompare);
            OpenChangedFileCommand = new DelegateCommand<ChangedFileInfo>(OnOpenChangedFile);
            CreateBaselineCommand = new DelegateCommand(OnCreateBaseline);
            ExportLogCommand = new DelegateCommand(OnExportLog);

            // Closing only hides the pane; subscriptions and loaded commits are kept.
            CloseCommand = new DelegateCommand(() => Workspace.VersionsTool.IsVisible = false);

            // Auto-refresh when the project changes
            Workspace.PropertyChanged += OnWorkspacePropertyChanged;
        }

        #endregion Constructor Methods

        #region Properties

        private CommitEntryVM? m_selectedCommit;
        private CommitEntryVM? m_compareBaseCommit;

        /// <inheritdoc />
        public override string Title => "Version History";

        /// <inheritdoc />
        public override string ContentId => Title;

        /// <summary>
        /// Gets the list of commits visible in the timeline.
        /// </summary>
        public ObservableCollection<CommitEntryVM> Commits
        {
            get;
        } = [];

        /// <summary>
        /// Gets or sets the currently selected commit entry.
        /// </summary>
        public CommitEntryVM? SelectedCommit
        {
            get => m_selectedCommit;
            set
            {
                if (Equals(m_selectedCommit, value))
                {
                    return;
                }

                m_selectedCommit = value;
                // Details load before the change notification, so bindings that react to it
                // already see the changed-file list.
                OnSelectedCommitChanged();
                OnPropertyChanged(nameof(SelectedCommit));
            }
        }

        /// <summary>
        /// Gets or sets the base commit selected for comparison (used when "Mark for Compare" is pressed).
        /// </summary>
        public CommitEntryVM? CompareBaseCommit
        {
            get => m_compareBaseCommit;
            set
            {
                if (Equals(m_compareBaseCommit, value))
                {
                    return;
                }

                m_compareBaseCommit = value;
                OnPropertyChanged(nameof(CompareBaseCommit));
            }
        }

        /// <summary>
        /// Gets a value indicating whether at least one commit is loaded.
        /// </summary>
        public bool HasCommits => Commits.Count > 0;

        /// <summary>
        /// Gets the total count of loaded commits.
        /// </summary>
        public int CommitCount => Commits.Count;

        /// <summary>
        /// Gets the command to refresh the commit history from Git.
        /// </summary>
        public ICommand RefreshCommand
        {
            get;
        }

        /// <summary>
        /// Gets the command to compare the selected commit with its predecessor.
        /// </summary>
        public ICommand CompareWithPreviousCommand
        {
            get;
        }

        /// <summary>
        /// Gets the command to compare the selected commit with the commit marked earlier.
        /// </summary>
        public ICommand CompareWithSelectedCommand
        {
            get;
        }

        /// <summary>
        /// Gets the command to mark the currently selected commit as the comparison base.
        /// </summary>
        public ICommand MarkForCompareCommand
        {
            get;
        }

        /// <summary>
        /// Gets the command to open a changed file from a commit's file list.
        /// </summary>
        public ICommand OpenChangedFileCommand
        {
            get;
        }

        /// <summary>
        /// Gets the command to create a named baseline tag at the selected commit.
        /// </summary>
        public ICommand CreateBaselineCommand
        {
            get;
        }

        /// <summary>
        /// Gets the command to export the commit history to a CSV file.
        /// </summary>
        public ICommand ExportLogCommand
        {
            get;
        }

        /// <summary>
        /// Gets the command to close this tool pane.
        /// </summary>
        public ICommand CloseCommand
        {
            get;
        }

        private readonly IGitService m_gitService = new GitService();
        private readonly IGitHistoryService m_historyService = new GitHistoryService();
        #endregion Properties

        #region Methods

        /// <summary>
        /// Refreshes the commit history from the current project's Git repository.
        /// </summary>
        public void Refresh()
        {
            // The marked base is cleared together with the list, because it would otherwise refer
            // to an entry that is no longer in Commits.
            Commits.Clear();
            CompareBaseCommit = null;

            string? repoPath = GetCurrentRepoPath();
            if (repoPath == null)
            {
                // Count notifications are raised by hand on every path because Commits changes do
                // not raise them.
                OnPropertyChanged(nameof(HasCommits));
                OnPropertyChanged(nameof(CommitCount));
                return;
            }

            try
            {
                // At most 200 commits are loaded, so a parent can fall outside the list;
                // compare-with-previous handles that case.
                var history = m_historyService.GetHistory(repoPath, null, 200);
                var tags = m_historyService.GetTags(repoPath);

                // Tags are keyed by SHA without regard to case. Several tags on one commit are
                // joined, e.g. "v1, v2".
                var tagsByCommit = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach ((string tagName, string commitSha) in tags)
                {
                    if (tagsByCommit.TryGetValue(commitSha, out string? existing))
                    {
                        tagsByCommit[commitSha] = $"{existing}, {tagName}";
                    }
                    else
                    {
                        tagsByCommit[commitSha] = tagName;
                    }
                }

                foreach (var commit in history)
                {
                    tagsByCommit.TryGetValue(commit.Sha, out string? tagName);
                    Commits.Add(new CommitEntryVM(commit, tagName));
                }
            }
            catch (Exception ex)
            {
                // On failure, the commits added before the exception stay in the list.
                _ = MessageBox.Show($"Failed to load commit history:\n{ex.Message}",
                    "Commit History", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            OnPropertyChanged(nameof(HasCommits));
            OnPropertyChanged(nameof(CommitCount));
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            // Unsubscribed whether or not disposing, so a finaliser path also detaches the
            // handler.
            Workspace.PropertyChanged -= OnWorkspacePropertyChanged;

            if (disposing)
            {
                Commits.Clear();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Gets the repository root path from the current project.
        /// </summary>
        private string? GetCurrentRepoPath()
        {
            IProject? project = Workspace.CurrentProject;
            // The repository root is found from the project folder, which may sit below the root.
            return project == null ? null : m_gitService.DiscoverRepositoryRoot(project.ContainerFullPath);
        }

        /// <summary>
        /// Handles the selected commit changing, loading the changed files list.
        /// </summary>
        private void OnSelectedCommitChanged()
        {
            LoadSelectedCommitDetails();
        }

        /// <summary>
        /// Loads the changed files for the selected commit.
        /// </summary>
        private void LoadSelectedCommitDetails()
        {
            if (SelectedCommit == null) return;
            // A non-empty list means the files were loaded before, so each commit is queried at
            // most once. A commit with no changed files is queried again on every selection.
            if (SelectedCommit.ChangedFiles.Count > 0) return;
            string? repoPath = GetCurrentRepoPath();
            if (repoPath == null) return;
            try
            {
                SelectedCommit.ChangedFiles = m_historyService.GetChangedFiles(repoPath, SelectedCommit.Sha);
            }
            catch (Exception)
            {
                // Silently ignore file load errors — the file list is optional
            }
        }

        /// <summary>
        /// Refreshes the commit history from Git.
        /// </summary>
        private void OnRefresh()
        {
            Refresh();
        }

        /// <summary>
        /// Compares the selected commit with its parent (predecessor).
        /// </summary>
        private void OnCompareWithPrevious()
        {
            if (SelectedCommit == null) return;
            string? repoPath = GetCurrentRepoPath();
            if (repoPath == null) return;
            if (string.IsNullOrEmpty(SelectedCommit.ParentSha))
            {
                _ = MessageBox.Show(
                    "This is the first version — there is no previous one to compare with.",
                    "Compare with Previous", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The parent must be among the loaded commits, because the dialog takes entries rather
            // than SHAs.
            CommitEntryVM? parentCommit = Commits.FirstOrDefault(c => c.Sha == SelectedCommit.ParentSha);
            if (parentCommit == null)
            {
                _ = MessageBox.Show("The previous version is outside the loaded history window; load more history and retry.", "Compare with Previous", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                var compareDialog = ServiceProvider.GetGlobalService<ICommitCompareDialogService>();
                compareDialog.ShowVersionComparison(parentCommit, SelectedCommit, repoPath);
            }
            catch (Exception ex)
            {
                _ = MessageBox.Show($"Failed to open comparison:\n{ex.Message}", "Compare", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Compares the selected commit with the commit previously marked for comparison.
        /// </summary>
        private void OnCompareWithSelected()
        {
            if (CompareBaseCommit == null)
            {
                _ = MessageBox.Show("No commit has been marked for comparison.\nUse 'Mark for Compare' first.",
                    "Compare", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (SelectedCommit == null) return;

            string? repoPath = GetCurrentRepoPath();
            if (repoPath == null) return;

            try
            {
                // Order the two commits oldest first
                CommitEntryVM oldCommit = CompareBaseCommit.Date <= SelectedCommit.Date
                    ? CompareBaseCommit
                    : SelectedCommit;
                CommitEntryVM newCommit = CompareBaseCommit.Date <= SelectedCommit.Date
                    ? SelectedCommit
                    : CompareBaseCommit;

                var compareDialog = ServiceProvider.GetGlobalService<ICommitCompareDialogService>();
                compareDialog.ShowVersionComparison(oldCommit, newCommit, repoPath);
            }
            catch (Exception ex)
            {
                _ = MessageBox.Show($"Failed to open commit comparison:\n{ex.Message}", "Compare", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Marks the currently selected commit as the base for subsequent comparisons.
        /// </summary>
        private void OnMarkForCompare()
        {
            // A null selection clears the mark.
            CompareBaseCommit = SelectedCommit;
        }

        /// <summary>
        /// Opens a file from a commit's changed files list.
        /// </summary>
        private void OnOpenChangedFile(ChangedFileInfo fileInfo)
        {
            if (fileInfo == null) return;
            string? repoPath = GetCurrentRepoPath();
            if (repoPath == null) return;

            // Git reports paths with '/' separators; they are converted before being joined to the
            // repository root.
            string fullPath = Path.Combine(repoPath, fileInfo.FilePath.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(fullPath))
            {
                _ = MessageBox.Show($"File not found on disk:\n{fullPath}", "Open File", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Workspace.OpenFile(fullPath);
        }

        /// <summary>
        /// Opens the Baselines tab, where a named, hashed, signable baseline is taken.
        /// </summary>
        private void OnCreateBaseline()
        {
            Workspace.VersionsTool.ShowBaselines();
            _ = MessageBox.Show(
                "Create baselines from the Baselines tab (now open) — they're hashed, signable and verifiable there.",
                "Create Baseline", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Exports the commit history to a CSV file via the global save-file dialog.
        /// </summary>
        private void OnExportLog()
        {
            if (Commits.Count == 0)
            {
                _ = MessageBox.Show("There are no versions to export.", "Export Log", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string[] header = ["Date", "Version", "Type", "Author", "Summary", "Files changed", "Baseline"];
            // Dates use a fixed format that sorts as text; the local offset is left out.
            var rows = Commits.Select(c => (IReadOnlyList<string>)new[] {
                c.Date.ToString("yyyy-MM-dd HH:mm:ss"), c.ShortSha, c.CommitType, c.Author, c.Summary, c.FilesChangedCount.ToString(), c.BaselineTag });
            _ = CsvExport.Save("version-history.csv", header, rows);
        }

        /// <summary>
        /// Handles workspace property changes to auto-refresh the commit list.
        /// </summary>
        private void OnWorkspacePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Any project switch reloads the whole list and drops the comparison mark.
            if (e.PropertyName == nameof(WorkspaceVM.CurrentProject))
            {
                Refresh();
            }
        }
        #endregion Methods
    }
}
