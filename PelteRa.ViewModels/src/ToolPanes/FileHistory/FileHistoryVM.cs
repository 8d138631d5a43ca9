/*
 * Lists the Git history of one target and lets the user open, export, compare, restore or look up
 * the commit of a chosen version. The target is the workspace's selected document, or a file or
 * folder passed to ShowForPath. Refresh finds the repository root from the current project, picks
 * the target, and fills Versions with up to 100 entries numbered from 1. Most commands then read
 * SelectedVersion and find the repository again at the moment they run. A path set through
 * ShowForPath takes over from the selected document until the current project changes. Dialogs and
 * diff viewers come from the global service provider.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using PelteRa.Services.Git;
using PelteRa.ViewModels.Services.FileDiff;
using PelteRa.ViewModels.Services.Versioning;
using PelteRa.ViewModels.ToolPanes.CommitHistory;
using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.Services;
using Utilities.DotNet.WPF.Commands;
using PelteRa.Models.Projects;

namespace PelteRa.ViewModels.ToolPanes.FileHistory
{
    public sealed class FileHistoryVM : ToolPaneVM
    {
        #region Constructors

        public FileHistoryVM(WorkspaceVM workspace)
            : base(workspace)
        {
            // Open and Export are enabled only for a selected file version and Restore only for
            // any selection; the other commands are always enabled and check their own
            // preconditions inside.
            RefreshCommand = new DelegateCommand(OnRefresh);
            OpenVersionCommand = new DelegateCommand(OnOpenVersion, CanUseSelectedFileVersion);
            CompareWithCurrentCommand = new DelegateCommand(OnCompareWithCurrent);
            CompareWithPreviousCommand = new DelegateCommand(OnCompareWithPrevious);
            MarkForCompareCommand = new DelegateCommand(OnMarkForCompare);
            CompareWithMarkedCommand = new DelegateCommand(OnCompareWithMarked);
            RestoreVersionCommand = new DelegateCommand(OnRestoreVersion, CanRestoreVersion);
            ExportVersionCommand = new DelegateCommand(OnExportVersion, CanUseSelectedFileVersion);
            ShowCommitDetailsCommand = new DelegateCommand(OnShowCommitDetails);
            CloseCommand = new DelegateCommand(() => { Workspace.VersionsTool.IsVisible = false; });
            // Changes of project or selected document trigger Refresh; Dispose removes this
            // handler.
            Workspace.PropertyChanged += OnWorkspacePropertyChanged;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Show history for an arbitrary path (file or folder).
        /// Path does not need to be a project item or open document.
        /// <paramref name="isDirectory"/> is <see langword="true"/> for a folder.
        /// </summary>
        public void ShowForPath(string fullPath, bool isDirectory)
        {
            // The override stays in force across selection changes; only a change of
            // CurrentProject clears it.
            m_overridePath = fullPath;
            m_overrideIsDirectory = isDirectory;
            IsVisible = true;
            Refresh();
        }

        /// <summary>
        /// Refreshes the version list based on the selected document in workspace.
        /// </summary>
        public void Refresh()
        {
            // State is cleared first so that every early return below leaves an empty list and
            // blank labels rather than those of the previous target.
            Versions.Clear();
            CurrentFileName = string.Empty;
            CurrentFileRelativePath = string.Empty;
            CurrentPathKind = string.Empty;

            string? repoPath = GetCurrentRepoPath();
            // No current project, or no repository found for it, gives an empty history.
            if (repoPath == null)
            {
                RaiseCollectionDependentProperties();
                return;
            }

            string fullPath;
            bool isDirectory;
            if (m_overridePath != null)
            {
                fullPath = m_overridePath;
                isDirectory = m_overrideIsDirectory;
            }
            else
            {
                DocumentPaneVM? sel = Workspace.SelectedDocument;
                if (sel == null) { RaiseCollectionDependentProperties(); return; }
                // A selected document is always treated as a file, never a folder.
                fullPath = sel.Document.File.FullPath;
                isDirectory = false;
            }

            string relativePath = GetRelativePath(repoPath, fullPath);
            CurrentFileName = Path.GetFileName(fullPath);
            CurrentFileRelativePath = relativePath;
            CurrentPathKind = isDirectory ? "Folder" : "File";

            // If the service throws, the entries already added stay in Versions and the error is
            // shown; the dependent properties are still raised afterwards.
            try
            {
                if (isDirectory)
                {
                    // Folder history comes as plain commits, which are wrapped into
                    // FileVersionInfo with the folder's relative path so later commands can treat
                    // folder entries like file entries.
                    var commits = m_historyService.GetDirectoryHistory(repoPath, fullPath, maxCount: 100);
                    // VersionIndex counts from 1 in the order the service returns the commits.
                    int idx = 1;
                    foreach (CommitInfo c in commits)
                    {
                        var info = new FileVersionInfo(relativePath, c.Sha, c.ShortSha, c.Message, c.Author, c.Date);
                        Versions.Add(new FileVersionEntryVM(info, idx));
                        idx++;
                    }
                }
                else
                {
                    IReadOnlyList<FileVersionInfo> versions = m_fileHistoryService.GetFileHistory(repoPath, fullPath, maxCount: 100);
                    int idx = 1;
                    foreach (FileVersionInfo info in versions)
                    {
                        Versions.Add(new FileVersionEntryVM(info, idx));
                        idx++;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Failed to load file history:\n{ex.Message}",
                    "File History",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

            // HasVersions and VersionCount are computed from Versions and raise no notification of
            // their own, so they are announced here once the list is filled.
            RaiseCollectionDependentProperties();
        }

        #endregion

        #region Protected Methods

        protected override void Dispose(bool disposing)
        {
            // The handler is removed whatever the value of disposing; Versions is cleared only
            // when disposing is true.
            Workspace.PropertyChanged -= OnWorkspacePropertyChanged;
            if (disposing)
            {
                Versions.Clear();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The root is found again on each call from the project's container path, so a command
        /// always works against the project that is current when it runs.
        /// </summary>
        private string? GetCurrentRepoPath()
        {
            IProject? project = Workspace.CurrentProject;
            if (project == null) { return null; }
            return m_gitService.DiscoverRepositoryRoot(project.ContainerFullPath);
        }

        /// <summary>
        /// Called on each exit from Refresh so that bindings to the computed properties read their
        /// new values.
        /// </summary>
        private void RaiseCollectionDependentProperties()
        {
            OnPropertyChanged(nameof(HasVersions));
            OnPropertyChanged(nameof(VersionCount));
            OnPropertyChanged(nameof(CurrentFileName));
            OnPropertyChanged(nameof(CurrentFileRelativePath));
            OnPropertyChanged(nameof(CurrentPathKind));
        }

        private static string GetRelativePath(string repoPath, string absoluteFilePath)
        {
            // A path that is not rooted is taken as already relative and only gets its separators
            // normalised.
            if (!Path.IsPathRooted(absoluteFilePath))
            {
                return absoluteFilePath.Replace('/', Path.DirectorySeparatorChar);
            }

            // The repository path is given exactly one trailing separator so Uri treats it as a
            // folder; repo C:\r and file C:\r\src\a b.cs give "src/a%20b.cs", unescaped to src\a
            // b.cs, whereas without the separator the result would be relative to C:\ and begin
            // with "r/".
            var repoUri = new Uri(repoPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
            var fileUri = new Uri(absoluteFilePath);
            string relative = repoUri.MakeRelativeUri(fileUri).ToString();
            return Uri.UnescapeDataString(relative).Replace('/', Path.DirectorySeparatorChar);
        }

        private void OnSelectedVersionChanged()
        {
            // The change type is loaded lazily for the new selection, and the commands are then
            // asked to re-check whether they can run, since that depends on SelectedVersion.
            LoadChangeTypeForSelected();
            (RestoreVersionCommand as DelegateCommand)?.RaiseCanExecuteChanged();
            (OpenVersionCommand as DelegateCommand)?.RaiseCanExecuteChanged();
            (ExportVersionCommand as DelegateCommand)?.RaiseCanExecuteChanged();
        }

        private void LoadChangeTypeForSelected()
        {
            // A non-null ChangeType acts as a cache, so each entry asks Git at most once per
            // selection, even after a failure.
            if (SelectedVersion == null || SelectedVersion.ChangeType != null)
            {
                return;
            }

            string? repoPath = GetCurrentRepoPath();
            if (repoPath == null) { return; }

            try
            {
                IReadOnlyList<ChangedFileInfo> changes = m_historyService.GetChangedFiles(repoPath, SelectedVersion.CommitSha);
                // Paths are compared with both separators made '/' and without regard to case, so
                // src\A.cs matches src/a.cs.
                ChangedFileInfo? match = changes.FirstOrDefault(f => 
                    f.FilePath.Replace('\\', '/').Equals(SelectedVersion.FilePath.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase));
                // A commit whose changed files do not include this path is still labelled
                // "Modified".
                SelectedVersion.ChangeType = match != null ? match.ChangeType.ToString() : "Modified";
            }
            catch (Exception)
            {
                // A failure stores "?", which also stops any later retry for this entry.
                SelectedVersion.ChangeType = "?";
            }
        }

        private void OnRefresh()
        {
            Refresh();
        }

        private void OnOpenVersion()
        {
            try
            {
                string? content = ReadSelectedVersionContent(out string _);
                // ReadSelectedVersionContent has already told the user when content is null, so
                // the command just stops.
                if (content == null) { return; }
                string ext = Path.GetExtension(CurrentFileName);
                string tempPath = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(CurrentFileName) + "@" + SelectedVersion!.ShortSha + ext);
                File.WriteAllText(tempPath, content);
                // Shell execution opens the temp file in whatever program is associated with its
                // extension.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tempPath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Failed to open the version:\n{ex.Message}",
                    "Open Version",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void OnExportVersion()
        {
            try
            {
                string? content = ReadSelectedVersionContent(out string _);
                if (content == null) { return; }
                string ext = Path.GetExtension(CurrentFileName);
                var dlg = new SaveFileDialog
                {
                    Title = "Export version",
                    FileName = Path.GetFileNameWithoutExtension(CurrentFileName) + "@" + SelectedVersion!.ShortSha + ext,
                    Filter = "All files (*.*)|*.*",
                    DefaultExt = ext,
                };
                // Cancelling the dialog writes nothing.
                if (dlg.ShowDialog() != true) { return; }
                File.WriteAllText(dlg.FileName, content);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Failed to export:\n{ex.Message}",
                    "Export version",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private string? ReadSelectedVersionContent(out string repoPath)
        {
            // repoPath stays empty whenever null is returned before a repository is found.
            repoPath = string.Empty;
            if (SelectedVersion == null)
            {
                return null;
            }
            string? repo = GetCurrentRepoPath();
            if (repo == null)
            {
                return null;
            }
            repoPath = repo;
            // The version's own FilePath and commit are used, not the current target, so the entry
            // fully defines what is read.
            string? content = m_fileHistoryService.GetFileContent(repo, SelectedVersion.FilePath, SelectedVersion.CommitSha);
            if (content == null)
            {
                MessageBox.Show(
                    "Could not read the selected version's content.",
                    "Version",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            return content;
        }

        private bool CanUseSelectedFileVersion()
        {
            // Folder versions are excluded because they cannot be read as one file's text; "File"
            // is the value Refresh sets for file targets.
            return SelectedVersion != null && CurrentPathKind == "File";
        }

        private bool CanRestoreVersion()
        {
            // Restore is allowed for both files and folders.
            return SelectedVersion != null;
        }

        private void OnRestoreVersion()
        {
            if (SelectedVersion == null)
            {
                return;
            }

            string? repoPath = GetCurrentRepoPath();
            if (repoPath == null)
            {
                return;
            }

            // Whether the target is a folder comes from the last Refresh, not from the entry
            // itself.
            bool isDir = CurrentPathKind == "Folder";
            string target = isDir ? "folder" : "file";
            // Any answer other than OK, including closing the dialog, cancels the restore.
            if (MessageBox.Show(
                $"Restore the {target} \"{CurrentFileName}\" to version {SelectedVersion.ShortSha} ({SelectedVersion.Date:yyyy-MM-dd HH:mm})?\n\n" +
                $"This overwrites the current working copy; uncommitted changes {(isDir ? "to files in this folder" : "to this file")} will be lost " +
                "(they remain recoverable from a newer version in this list).",
                "Restore Version",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning) != MessageBoxResult.OK)
            {
                return;
            }

            try
            {
                // Both branches pass the single entry path to Git at the selected commit; for a
                // folder that path covers its whole subtree.
                if (isDir)
                {
                    // Restore the whole folder subtree at once.
                    m_gitService.RestorePaths(repoPath, SelectedVersion.CommitSha, new[] { SelectedVersion.FilePath });
                }
                else
                {
                    // The file is checked out through Git as stored at that commit, so binary
                    // content, encoding and byte-order mark are kept.
                    m_gitService.RestorePaths(repoPath, SelectedVersion.CommitSha, new[] { SelectedVersion.FilePath });
                }

                // Refresh the Changes panel: the repository changed under it.
                Workspace.VersionsTool.Changes.Refresh();

                // The success message is shown only after the restore and the Changes refresh have
                // both finished; an exception from either goes to the catch.
                MessageBox.Show(
                    $"Restored \"{CurrentFileName}\" to version {SelectedVersion.ShortSha}.\n\n" +
                    "Reopen any affected documents to see the restored content.",
                    "Restore Version",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Failed to restore version:\n{ex.Message}",
                    "Restore Version",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void OnCompareWithCurrent()
        {
            // Needs a selection, a repository and a target, which is either the override path or a
            // selected document.
            if (SelectedVersion == null)
            {
                return;
            }

            string? repoPath = GetCurrentRepoPath();
            if (repoPath == null)
            {
                return;
            }

            DocumentPaneVM? doc = Workspace.SelectedDocument;
            if (doc == null && m_overridePath == null)
            {
                return;
            }

            try
            {
                // The override path wins; when it is null the guard above ensures doc is not null.
                string fullPath = m_overridePath ?? doc!.Document.File.FullPath;
                // .strdoc files, matched without regard to case, use the dedicated compare dialog;
                // all others use the generic text diff.
                bool isStrDoc = fullPath.EndsWith(".strdoc", StringComparison.OrdinalIgnoreCase);

                // Check file size before loading
                long fileSize = m_fileHistoryService.GetFileSize(repoPath, SelectedVersion.FilePath, SelectedVersion.CommitSha);
                // Only the historical version's size is checked: 1,572,864 bytes shows as 1,536 KB
                // and asks before going on; "No" returns without reading anything.
                if (fileSize > LARGE_FILE_THRESHOLD)
                {
                    if (MessageBox.Show(
                        $"The historical file is {fileSize / 1024.0:N0} KB. Loading may be slow.\nContinue?",
                        "Large File Warning",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    {
                        return;
                    }
                }

                string? historicalContent = m_fileHistoryService.GetFileContent(repoPath, SelectedVersion.FilePath, SelectedVersion.CommitSha);

                // The current side is read from disk, not from the editor, so unsaved edits are
                // not compared; a missing file gives null.
                string? currentContent = File.Exists(fullPath) ? File.ReadAllText(fullPath) : null;

                string baseTitle = $"{SelectedVersion.ShortSha} — {SelectedVersion.Date:yyyy-MM-dd HH:mm}";
                string compareTitle = "Current (working copy)";
                if (isStrDoc)
                {
                    var compareService = ServiceProvider.GetGlobalService<IStrDocCompareDialogService>();
                    // A null historical or current text is passed as an empty string, so a missing
                    // side shows as an empty document.
                    compareService.ShowCompare(
                        historicalContent ?? string.Empty,
                        baseTitle,
                        null,
                        currentContent ?? string.Empty,
                        compareTitle,
                        fullPath);
                }
                else
                {
                    var diffService = ServiceProvider.GetGlobalService<IFileDiffDialogService>();
                    diffService.ShowFileDiff(
                        baseTitle, historicalContent,
                        compareTitle, currentContent,
                        CurrentFileName,
                        isStrDoc);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Failed to compare with current:\n{ex.Message}",
                    "Compare",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void OnCompareWithPrevious()
        {
            if (SelectedVersion == null)
            {
                return;
            }

            // The entry after the selected one in Versions is taken as its previous version, so
            // the pairing follows the order the history service returned.
            List<FileVersionEntryVM> list = Versions.ToList();
            int index = list.IndexOf(SelectedVersion);
            // The last entry, or a selection not found in the list, has no previous entry: with 3
            // entries, index 2 gets the message and index 0 is compared with index 1.
            if (index < 0 || index >= list.Count - 1)
            {
                MessageBox.Show("No previous version available for comparison.", "Compare", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            FileVersionEntryVM prev = list[index + 1];
            // The older entry is passed as the first (base) side and the selected one as the
            // second.
            ShowDiffBetweenVersions(prev, SelectedVersion);
        }

        private void OnMarkForCompare()
        {
            // Marking with no selection stores null, which clears the mark.
            CompareBaseVersion = SelectedVersion;
        }

        private void OnCompareWithMarked()
        {
            if (CompareBaseVersion == null)
            {
                MessageBox.Show("No version has been marked for comparison.\nUse 'Mark for Compare' first.", "Compare", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (SelectedVersion == null)
            {
                return;
            }

            // The marked version is the first (base) side and the current selection the second.
            ShowDiffBetweenVersions(CompareBaseVersion, SelectedVersion);
        }

        private void ShowDiffBetweenVersions(FileVersionEntryVM versionA, FileVersionEntryVM versionB)
        {
            string? repoPath = GetCurrentRepoPath();
            if (repoPath == null)
            {
                return;
            }

            try
            {
                // The dialog type depends on the target's name, not on each version's path.
                bool isStrDoc = CurrentFileName.EndsWith(".strdoc", StringComparison.OrdinalIgnoreCase);

                // Check file sizes before loading
                foreach (FileVersionEntryVM version in new[] { versionA, versionB })
                {
                    long fileSize = m_fileHistoryService.GetFileSize(repoPath, version.FilePath, version.CommitSha);
                    if (fileSize > LARGE_FILE_THRESHOLD)
                    {
                        if (MessageBox.Show(
                            $"Version {version.ShortSha} is {fileSize / 1024.0:N0} KB. Loading may be slow.\nContinue?",
                            "Large File Warning",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning) != MessageBoxResult.Yes)
                        {
                            return;
                        }
                    }
                }

                // Each side is read with its own path, so the two entries need not share a path.
                string? contentA = m_fileHistoryService.GetFileContent(repoPath, versionA.FilePath, versionA.CommitSha);
                string? contentB = m_fileHistoryService.GetFileContent(repoPath, versionB.FilePath, versionB.CommitSha);

                string titleA = $"{versionA.ShortSha} — {versionA.Date:yyyy-MM-dd HH:mm}";
                string titleB = $"{versionB.ShortSha} — {versionB.Date:yyyy-MM-dd HH:mm}";

                if (isStrDoc)
                {
                    var compareService = ServiceProvider.GetGlobalService<IStrDocCompareDialogService>();
                    compareService.ShowCompare(
                        contentA ?? string.Empty,
                        titleA,
                        null,
                        contentB ?? string.Empty,
                        titleB,
                        null);
                }
                else
                {
                    var diffService = ServiceProvider.GetGlobalService<IFileDiffDialogService>();
                    diffService.ShowFileDiff(
                        titleA, contentA,
                        titleB, contentB,
                        CurrentFileName,
                        isStrDoc);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Failed to compare versions:\n{ex.Message}",
                    "Compare",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void OnShowCommitDetails()
        {
            if (SelectedVersion == null)
            {
                return;
            }

            // The commit history pane is shown, and it is loaded only when it holds no commits
            // yet.
            CommitHistoryVM history = Workspace.VersionsTool.History;
            Workspace.VersionsTool.ShowHistory();
            if (history.CommitCount == 0)
            {
                history.Refresh();
            }

            // SHAs are compared without regard to case; if the commit is not among the loaded
            // commits, the history selection is left as it was.
            CommitEntryVM? match = history.Commits.FirstOrDefault(c =>
                c.Sha.Equals(SelectedVersion.CommitSha, StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                history.SelectedCommit = match;
            }
        }

        private void OnWorkspacePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // A new project clears the override, because the override path belongs to the previous
            // project, and then reloads.
            if (e.PropertyName == nameof(WorkspaceVM.CurrentProject))
            {
                m_overridePath = null;
                Refresh();
                return;
            }
            // Selection changes are ignored while an override path is set, so the history keeps
            // showing the path passed to ShowForPath.
            if (e.PropertyName == nameof(WorkspaceVM.SelectedDocument) && m_overridePath == null)
            {
                Refresh();
            }
        }

        #endregion

        #region Constants

        /// <summary>
        /// 1,048,576 bytes; the checks use "&gt;", so a file of exactly 1 MB loads without a
        /// prompt.
        /// </summary>
        private const long LARGE_FILE_THRESHOLD = 1024 * 1024; // 1 MB

        #endregion

        #region Public Properties

        public override string Title => "File History";

        public override string ContentId => Title;

        public ObservableCollection<FileVersionEntryVM> Versions { get; } = new();

        public string CurrentFileName
        {
            get => m_currentFileName;
            private set
            {
                // Ordinal equality suppresses notifications when Refresh sets the same value
                // again.
                if (string.Equals(m_currentFileName, value, StringComparison.Ordinal)) { return; }
                m_currentFileName = value;
                OnPropertyChanged(nameof(CurrentFileName));
            }
        }

        public string CurrentFileRelativePath
        {
            get => m_currentFileRelativePath;
            private set
            {
                if (string.Equals(m_currentFileRelativePath, value, StringComparison.Ordinal)) { return; }
                m_currentFileRelativePath = value;
                OnPropertyChanged(nameof(CurrentFileRelativePath));
            }
        }

        public string CurrentPathKind
        {
            get => m_currentPathKind;
            private set
            {
                if (string.Equals(m_currentPathKind, value, StringComparison.Ordinal)) { return; }
                m_currentPathKind = value;
                OnPropertyChanged(nameof(CurrentPathKind));
            }
        }

        public FileVersionEntryVM? SelectedVersion
        {
            get => m_selectedVersion;
            set
            {
                // Equal values return early, so the change-type lookup and command re-checks run
                // only on a real change, and they run before SelectedVersion itself is announced.
                if (Equals(m_selectedVersion, value)) { return; }
                m_selectedVersion = value;
                OnSelectedVersionChanged();
                OnPropertyChanged(nameof(SelectedVersion));
            }
        }

        public bool HasVersions => Versions.Count > 0;

        public int VersionCount => Versions.Count;

        /// <summary>
        /// True when either the override path or a selected document gives a target.
        /// </summary>
        public bool HasTarget => m_overridePath != null || Workspace.SelectedDocument != null;

        #endregion

        #region Private Properties

        private string m_currentFileName = string.Empty;

        private string m_currentFileRelativePath = string.Empty;

        private string m_currentPathKind = string.Empty;

        private FileVersionEntryVM? m_selectedVersion;

        private FileVersionEntryVM? m_compareBaseVersion;

        /// <summary>
        /// The two history fields below each get their own GitHistoryService instance.
        /// </summary>
        private readonly IGitService m_gitService = new GitService();

        private readonly IFileHistoryService m_fileHistoryService = new GitHistoryService();

        private readonly IGitHistoryService m_historyService = new GitHistoryService();

        #endregion

        #region Override Target State

        /// <summary>
        /// Set by ShowForPath and cleared only when CurrentProject changes; when non-null it
        /// replaces the selected document as the target.
        /// </summary>
        private string? m_overridePath;

        private bool m_overrideIsDirectory;

        #endregion

        #region Commands

        public ICommand RefreshCommand { get; }

        public ICommand OpenVersionCommand { get; }

        public ICommand CompareWithCurrentCommand { get; }

        public ICommand CompareWithPreviousCommand { get; }

        public ICommand MarkForCompareCommand { get; }

        public ICommand CompareWithMarkedCommand { get; }

        /// <summary>
        /// The base entry for Compare with Marked; Refresh does not reset it, so a mark stays set
        /// when Versions is reloaded.
        /// </summary>
        public FileVersionEntryVM? CompareBaseVersion
        {
            get => m_compareBaseVersion;
            set
            {
                if (Equals(m_compareBaseVersion, value)) { return; }
                m_compareBaseVersion = value;
                OnPropertyChanged(nameof(CompareBaseVersion));
            }
        }

        public ICommand RestoreVersionCommand { get; }

        public ICommand ExportVersionCommand { get; }

        public ICommand ShowCommitDetailsCommand { get; }

        public ICommand CloseCommand { get; }

        #endregion
    }
}
