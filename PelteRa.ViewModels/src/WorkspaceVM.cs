using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Linq;
using PelteRa.Assessment.Core.Governance;
using PelteRa.Assessment.Core.Versioning;
using PelteRa.Interop.Jira;
using PelteRa.Interop.ReqIF;
using PelteRa.Models.Common.Documents;
using PelteRa.Models.Common.Navigation;
using PelteRa.Models.Common.RichText;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Projects;
using PelteRa.Models.Services.Projects;
using PelteRa.Models.UserSettings;
using PelteRa.Models.UserSettings.Implementation;
using PelteRa.Models.UserSettings.ProjectUserSettings.ProjectExplorer.Implementation;
using PelteRa.Services.FeatureManagement;
using PelteRa.Services.Git;
using PelteRa.Services.Governance;
using PelteRa.Services.Identity;
using PelteRa.Services.Jira;
using PelteRa.ViewModels.Components.StructuredDocuments;
using PelteRa.ViewModels.Dialogs.Jira;
using PelteRa.ViewModels.Export;
using PelteRa.ViewModels.Services.Documents;
using PelteRa.ViewModels.Services.Governance;
using PelteRa.ViewModels.Services.Intelligence;
using PelteRa.ViewModels.Services.Jira;
using PelteRa.ViewModels.Services.JumpLists;
using PelteRa.ViewModels.Services.JumpLists.Implementation;
using PelteRa.ViewModels.Services.Navigation;
using PelteRa.ViewModels.Services.Sync;
using PelteRa.ViewModels.Services.Versioning;
using PelteRa.ViewModels.ToolPanes;
using PelteRa.ViewModels.ToolPanes.Assessment;
using PelteRa.ViewModels.ToolPanes.Errors;
using PelteRa.ViewModels.ToolPanes.Projects;
using PelteRa.ViewModels.ToolPanes.Todo;
using PelteRa.ViewModels.ToolPanes.Traceability;
using PelteRa.ViewModels.Workspace;
using Utilities.DotNet.Observables;
using Utilities.DotNet.Services;
using Utilities.DotNet.UndoRedo;
using Utilities.DotNet.WPF.Commands;

namespace PelteRa.ViewModels
{
    /// <summary>
    /// The main window's view model: the open project, the document panes, the tool panes around
    /// them and the workspace-wide commands. Every pane is created here with this workspace, so
    /// the panes' subscriptions to <see cref="CurrentProject"/> exist from the start.
    /// </summary>
    public sealed class WorkspaceVM : ObservableDisposableObject
    {
        /// <summary>
        /// Quiet time after the last file-system event before the project tree is refreshed.
        /// </summary>
        private static readonly TimeSpan AUTO_REFRESH_DELAY = TimeSpan.FromSeconds(1);

        private IProject? m_currentProject;
        private DocumentPaneVM? m_selectedDocument;
        private string m_statusInfo = string.Empty;

        private FileSystemWatcher? m_projectWatcher;
        private int m_autoRefreshSuspensions;

        private readonly DispatcherTimer m_autoRefreshTimer;
        private readonly Dispatcher m_dispatcher = Dispatcher.CurrentDispatcher;
        private readonly AutoCheckpointService m_autoCheckpoint = new();
        private readonly IGitService m_git = new GitService();
        private readonly DocumentLocationIndex m_documentLocations = new();
        private readonly AssessmentOutputVM m_assessmentOutput;
        private readonly ProjectTrustService m_trust = new();
        private readonly ProjectWaiverService m_waivers = new();

        private readonly IDelegateCommand m_exportAsPdfCommand;
        private readonly IDelegateCommand m_printCommand;
        private readonly IDelegateCommand m_exportAsExcelCommand;
        private readonly IDelegateCommand m_exportSbomCommand;
        private readonly IDelegateCommand m_undoCommand;
        private readonly IDelegateCommand m_redoCommand;
        private readonly IDelegateCommand m_openConfigurationCommand;
        private readonly IDelegateCommand m_openAssessmentCommand;
        private readonly IDelegateCommand m_importJiraCommand;
        private readonly IDelegateCommand m_jiraSettingsCommand;
        private readonly IDelegateCommand m_refreshJiraCommand;
        private readonly IDelegateCommand m_syncCommand;
        private readonly IDelegateCommand m_closeProjectCommand;
        private readonly IDelegateCommand m_sendForReviewCommand;
        private readonly IDelegateCommand m_approveDocumentCommand;
        private readonly IDelegateCommand m_withdrawApprovalCommand;
        private readonly IDelegateCommand m_reopenDocumentCommand;

        public WorkspaceVM()
        {
            FeatureManager = ServiceProvider.GetGlobalService<IFeatureManager>();

            // Export and print need the structured document editor licensed.
            m_exportAsPdfCommand = new DelegateCommand(OnExportAsPdf, () => SelectedDocument is IExportableAsPdf && FeatureManager.IsStructuredDocumentEditingEnabled);
            m_printCommand = new DelegateCommand(OnPrint, () => SelectedDocument is IPrintable && FeatureManager.IsStructuredDocumentEditingEnabled);
            m_exportAsExcelCommand = new DelegateCommand(OnExportAsExcel, () => SelectedDocument is IExportableAsExcel && FeatureManager.IsStructuredDocumentEditingEnabled);
            m_exportSbomCommand = new DelegateCommand(OnExportSbom, () => SelectedDocument?.Document is IStructuredDocument document && SbomStrDocCodec.IsSbomDocument(document));
            m_undoCommand = new DelegateCommand(() => SelectedDocument?.ActionManager.Undo(), () => SelectedDocument?.ActionManager.UndoAction != null);
            m_redoCommand = new DelegateCommand(() => SelectedDocument?.ActionManager.Redo(), () => SelectedDocument?.ActionManager.RedoAction != null);
            m_openConfigurationCommand = new DelegateCommand(OnOpenConfiguration, () => SelectedDocument is IDocumentWithConfigurationPaneVM);
            m_openAssessmentCommand = new DelegateCommand(OnOpenAssessment, () => CurrentProject != null);
            m_importJiraCommand = new DelegateCommandAsync(OnImportJiraAsync, CanUseJira);
            m_jiraSettingsCommand = new DelegateCommand(OnJiraSettings, CanUseJira);
            m_refreshJiraCommand = new DelegateCommandAsync(OnRefreshJiraAsync, CanUseJira);
            m_syncCommand = new DelegateCommand(OnSync, () => CurrentProject != null);
            m_closeProjectCommand = new DelegateCommand(() => TryCloseProject(), () => CurrentProject != null);
            m_sendForReviewCommand = new DelegateCommand(OnSendForReview, () => SelectedDocument is StructuredDocumentVM);
            m_approveDocumentCommand = new DelegateCommand(OnApproveDocument, () => SelectedDocument is StructuredDocumentVM);
            m_withdrawApprovalCommand = new DelegateCommand(OnWithdrawApproval, () => SelectedDocument is StructuredDocumentVM);
            m_reopenDocumentCommand = new DelegateCommand(OnReopenDocument, () => SelectedDocument is StructuredDocumentVM);
            OpenLicenseManagementCommand = new DelegateCommand(() => FeatureManager.ShowLicenseManagement());
            OpenProjectCommand = new DelegateCommand(OnOpenProject);
            NewProjectCommand = new DelegateCommand(OnNewProject);
            SaveAllCommand = new DelegateCommand(() => TrySaveAllDocuments(), () => CurrentProject != null);

            ProjectTool = new ProjectExplorerVM(this) { IsVisible = true };
            ErrorsTool = new ErrorsListVM(this) { IsVisible = true };
            TodoTool = new TodoPaneVM(this);
            AssessmentTool = new AssessmentPanelVM(this);
            m_assessmentOutput = new AssessmentOutputVM(this, AssessmentTool);
            VersionsTool = new VersionsToolVM(this);
            TraceabilityTool = new TraceabilityToolVM(this);
            Tools = new ToolPaneVM[] { ProjectTool, ErrorsTool, TodoTool, AssessmentTool, m_assessmentOutput, VersionsTool, TraceabilityTool };

            JiraStatus = new JiraStatusVM(this);
            SyncStatus = new SyncStatusVM(this);

            m_autoRefreshTimer = new DispatcherTimer(DispatcherPriority.Background, m_dispatcher) { Interval = AUTO_REFRESH_DELAY };
            m_autoRefreshTimer.Tick += OnAutoRefreshTimerTickEvent;
            // Raised on the flush thread; the version panes are refreshed on the UI thread.
            m_autoCheckpoint.RevisionRecorded += OnRevisionRecordedEvent;
            FeatureManager.FeatureUpdated += OnFeatureUpdatedEvent;

            LoadRecentProjects();
        }

        #region Properties

        /// <summary>
        /// The open project; null when none is open.
        /// </summary>
        public IProject? CurrentProject
        {
            get => m_currentProject;
            private set
            {
                if (ReferenceEquals(m_currentProject, value)) return;
                m_currentProject = value;
                // Saves made from here on are checkpointed in the new project.
                m_autoCheckpoint.SetProject(value?.ContainerFullPath);
                WatchProjectFiles(value);
                OnPropertyChanged(nameof(CurrentProject));
                m_openAssessmentCommand.RaiseCanExecuteChanged();
                m_importJiraCommand.RaiseCanExecuteChanged();
                m_jiraSettingsCommand.RaiseCanExecuteChanged();
                m_refreshJiraCommand.RaiseCanExecuteChanged();
                m_syncCommand.RaiseCanExecuteChanged();
                m_closeProjectCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// The open project's user settings; null when no project is open.
        /// </summary>
        public IProjectUserSettings? ProjectUserSettings { get; private set; }

        public IFeatureManager FeatureManager { get; }

        public ObservableCollection<DocumentPaneVM> DocumentPanes { get; } = new();

        /// <summary>
        /// The document pane in front; the document commands act on it.
        /// </summary>
        public DocumentPaneVM? SelectedDocument
        {
            get => m_selectedDocument;
            set
            {
                if (ReferenceEquals(m_selectedDocument, value)) return;
                // Undo and redo follow the history of the document in front.
                if (m_selectedDocument != null) m_selectedDocument.ActionManager.UndoRedoStateChanged -= OnSelectedDocumentHistoryChangedEvent;
                m_selectedDocument = value;
                if (value != null) value.ActionManager.UndoRedoStateChanged += OnSelectedDocumentHistoryChangedEvent;
                OnPropertyChanged(nameof(SelectedDocument));
                m_exportAsPdfCommand.RaiseCanExecuteChanged();
                m_printCommand.RaiseCanExecuteChanged();
                m_exportAsExcelCommand.RaiseCanExecuteChanged();
                m_exportSbomCommand.RaiseCanExecuteChanged();
                m_undoCommand.RaiseCanExecuteChanged();
                m_redoCommand.RaiseCanExecuteChanged();
                m_openConfigurationCommand.RaiseCanExecuteChanged();
                m_sendForReviewCommand.RaiseCanExecuteChanged();
                m_approveDocumentCommand.RaiseCanExecuteChanged();
                m_withdrawApprovalCommand.RaiseCanExecuteChanged();
                m_reopenDocumentCommand.RaiseCanExecuteChanged();
            }
        }

        public ProjectExplorerVM ProjectTool { get; }

        public ErrorsListVM ErrorsTool { get; }

        public TodoPaneVM TodoTool { get; }

        public AssessmentPanelVM AssessmentTool { get; }

        public VersionsToolVM VersionsTool { get; }

        public TraceabilityToolVM TraceabilityTool { get; }

        /// <summary>
        /// Every tool pane, for the docking manager.
        /// </summary>
        public IReadOnlyList<ToolPaneVM> Tools { get; }

        public JiraStatusVM JiraStatus { get; }

        public SyncStatusVM SyncStatus { get; }

        /// <summary>
        /// Recently opened projects that still exist, newest first.
        /// </summary>
        public ObservableCollection<RecentProjectItemVM> RecentProjects { get; } = new();

        /// <summary>
        /// Text shown in the status bar.
        /// </summary>
        public string StatusInfo
        {
            get => m_statusInfo;
            private set
            {
                if (m_statusInfo == value) return;
                m_statusInfo = value;
                OnPropertyChanged(nameof(StatusInfo));
            }
        }

        #endregion

        #region Commands

        public ICommand ExportAsPdfCommand => m_exportAsPdfCommand;

        public ICommand PrintCommand => m_printCommand;

        public ICommand ExportAsExcelCommand => m_exportAsExcelCommand;

        public ICommand ExportSbomCommand => m_exportSbomCommand;

        public ICommand UndoCommand => m_undoCommand;

        public ICommand RedoCommand => m_redoCommand;

        public ICommand OpenConfigurationCommand => m_openConfigurationCommand;

        public ICommand OpenAssessmentCommand => m_openAssessmentCommand;

        public ICommand ImportJiraCommand => m_importJiraCommand;

        public ICommand JiraSettingsCommand => m_jiraSettingsCommand;

        public ICommand RefreshJiraCommand => m_refreshJiraCommand;

        public ICommand SyncCommand => m_syncCommand;

        public ICommand OpenLicenseManagementCommand { get; }

        public ICommand OpenProjectCommand { get; }

        public ICommand NewProjectCommand { get; }

        public ICommand CloseProjectCommand => m_closeProjectCommand;

        public ICommand SendForReviewCommand => m_sendForReviewCommand;

        public ICommand ApproveDocumentCommand => m_approveDocumentCommand;

        public ICommand WithdrawApprovalCommand => m_withdrawApprovalCommand;

        public ICommand ReopenDocumentCommand => m_reopenDocumentCommand;

        public ICommand SaveAllCommand { get; }

        #endregion

        #region Projects and files

        /// <summary>
        /// Opens a project file (<see cref="IProject.FILE_EXTENSION"/>), closing the current project
        /// first, or a file of the current project in its editor; a document of another project is
        /// traced to the project recorded as owning it, which is opened first. With
        /// <paramref name="addToRecentProjects"/> an opened project moves to the top of the recent
        /// projects.
        /// </summary>
        public void OpenFile(string path, bool addToRecentProjects = false)
        {
            string fullPath = Path.GetFullPath(path);
            if (string.Equals(Path.GetExtension(fullPath), IProject.FILE_EXTENSION, StringComparison.OrdinalIgnoreCase))
            {
                // Opening the project that is already open changes nothing.
                if (CurrentProject != null && SamePath(CurrentProject.FullPath, fullPath)) return;
                if (!TryCloseProject()) return;
                OpenProject(fullPath, false, addToRecentProjects);
                return;
            }

            IFile? file = CurrentProject == null ? null : FindFile(CurrentProject, fullPath);
            if (file == null && FindOwningProject(fullPath) is string projectPath && TryCloseProject())
            {
                OpenProject(projectPath, false, addToRecentProjects);
                file = CurrentProject == null ? null : FindFile(CurrentProject, fullPath);
            }
            if (file == null)
            {
                MessageBox.Show($"'{fullPath}' is not part of the open project.", "Open File", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (file.IsDocumentOpenable)
            {
                OpenDocument(file.Document);
            }
            else if (file.FileType == IFile.EFileType.Other)
            {
                // The operating system picks the handler for files the workspace has no editor for.
                Process.Start(new ProcessStartInfo(fullPath) { UseShellExecute = true });
            }
            else
            {
                MessageBox.Show($"'{file.Name}' cannot be loaded; open it from the project explorer to repair it.", "Open File", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Closes the open project: saves its explorer and open-documents settings, then closes each
        /// document pane, asking about unsaved changes. Returns false when the user keeps a document
        /// open, and the project then stays open.
        /// </summary>
        public bool TryCloseProject()
        {
            IProject? project = CurrentProject;
            if (project == null) return true;

            SaveProjectUserSettings();
            foreach (DocumentPaneVM pane in DocumentPanes.ToList())
            {
                if (!TryCloseDocumentPane(pane)) return false;
            }

            CurrentProject = null;
            ProjectUserSettings = null;
            project.Dispose();
            return true;
        }

        /// <summary>
        /// Closes the project and opens it again from disk, with the same documents open.
        /// </summary>
        public void ReloadCurrentProject()
        {
            IProject? project = CurrentProject;
            if (project == null) return;

            string projectPath = project.FullPath;
            if (!TryCloseProject()) return;
            OpenProject(projectPath, false, false);
        }

        /// <summary>
        /// Reads the container's directory again (the project when null) and adds the tree nodes
        /// of new files and folders under it.
        /// </summary>
        public void RefreshFolderSubtree(IProjectItemContainer? container)
        {
            IProjectItemContainer? target = container ?? CurrentProject;
            if (target == null) return;

            target.RefreshFromFilesystem();

            // A container the tree does not show yet is refreshed from its nearest shown ancestor.
            ProjectItemContainerVM? root = ProjectTool.RootProject as ProjectItemContainerVM;
            ProjectItemContainerVM? node = null;
            for (IProjectItemContainer? model = target; model != null && node == null; model = model.Container)
            {
                node = root?.FindContainer(model);
            }
            if (node != null)
            {
                RefreshChildrenRecursive(node);
            }
        }

        /// <summary>
        /// Suspends the automatic refresh of the project tree on file-system changes until the
        /// returned object is disposed; the caller refreshes what it wrote itself.
        /// </summary>
        public IDisposable SuspendAutoRefresh()
        {
            m_autoRefreshSuspensions++;
            return new AutoRefreshSuspension(this);
        }

        /// <summary>
        /// Re-reads the version state after a commit: pending changes, version history and the sync
        /// chip.
        /// </summary>
        public void RefreshVersioningState()
        {
            VersionsTool.Changes.Refresh();
            VersionsTool.History.Refresh();
            SyncStatus.RequestRefresh();
        }

        public void SetStatusInfo(string text)
        {
            StatusInfo = text;
        }

        #endregion

        #region Documents

        public void OpenDocument(IDocument? document)
        {
            if (document == null) return;

            BringIntoView(GetOrCreatePaneForDocument(document));
        }

        /// <summary>
        /// The pane already showing the document, or a new pane from the document's editor
        /// provider.
        /// </summary>
        public DocumentPaneVM GetOrCreatePaneForDocument(IDocument document)
        {
            DocumentPaneVM? pane = DocumentPanes.FirstOrDefault(p => p.Document == document);
            if (pane != null) return pane;

            pane = document switch
            {
                IStructuredDocument structuredDocument => ServiceProvider.GetGlobalService<IDocumentEditorProvider<IStructuredDocument>>()
                    .CreateDocumentEditor(structuredDocument, this),
                _ => throw new NotSupportedException($"No editor is available for '{document.File.Name}'.")
            };
            DocumentPanes.Add(pane);
            if (pane is StructuredDocumentVM structuredPane)
            {
                RefreshSignaturePage(structuredPane);
            }
            return pane;
        }

        public void BringIntoView(DocumentPaneVM pane)
        {
            SelectedDocument = pane;
            pane.IsActive = true;
        }

        public bool TryCloseDocument(IDocument? document)
        {
            DocumentPaneVM? pane = DocumentPanes.FirstOrDefault(p => p.Document == document);
            return pane == null || TryCloseDocumentPane(pane);
        }

        /// <summary>
        /// Closes the pane, asking first whether to save unsaved changes; false when the user
        /// cancels or the save fails. Closing without saving discards the changes.
        /// </summary>
        public bool TryCloseDocumentPane(DocumentPaneVM pane)
        {
            if (pane.HasUnsavedChanges)
            {
                MessageBoxResult answer = MessageBox.Show($"Save the changes to '{pane.DocumentName}'?", "Close Document",
                    MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (answer == MessageBoxResult.Cancel) return false;
                if (answer == MessageBoxResult.Yes && !TrySave(pane)) return false;
            }

            DocumentPanes.Remove(pane);
            if (ReferenceEquals(SelectedDocument, pane))
            {
                SelectedDocument = DocumentPanes.LastOrDefault();
            }
            pane.Dispose();
            return true;
        }

        /// <summary>
        /// Saves every pane with unsaved changes; false as soon as one save fails.
        /// </summary>
        public bool TrySaveAllDocuments()
        {
            foreach (DocumentPaneVM pane in DocumentPanes.Where(p => p.HasUnsavedChanges).ToList())
            {
                if (!TrySave(pane)) return false;
            }
            return true;
        }

        /// <summary>
        /// Hands the saved file to the automatic checkpoints.
        /// </summary>
        public void NotifyDocumentSaved(DocumentPaneVM pane)
        {
            m_autoCheckpoint.NotifyDocumentSaved(pane.Document.File.FullPath, pane.DocumentName);

            // A project keeping records stamps the save, so the verifier sees it was made through PelteRa.
            string? repoRoot = RecordsRepositoryRoot;
            if (repoRoot != null && GovernanceGate.IsEnabled)
            {
                // An unlocked session signs the receipt; otherwise it stays claimed.
                ICurrentUser user = CurrentUser.Load();
                ICurrentUser? session = SessionIdentity.For(user);
                new DocumentLifecycleService(receiptSigning: session == null ? null : m_trust.SigningFor(repoRoot, session))
                    .RecordSave(repoRoot, pane.DocumentRelativePath, pane.Document.File.FullPath, user.DisplayName, pane.Document.UniqueId);
            }
        }

        /// <summary>
        /// The repository keeping the open project's records, or null when it keeps none.
        /// </summary>
        public string? RecordsRepositoryRoot => CurrentProject == null ? null : m_git.DiscoverRepositoryRoot(CurrentProject.ContainerFullPath);

        /// <summary>
        /// Reloads an open document from its file and shows it in a new pane, dropping what the old
        /// pane held in memory. A document that is not open is left alone.
        /// </summary>
        public void ReloadOpenDocument(string projectRelativePath)
        {
            DocumentPaneVM? pane = DocumentPanes.FirstOrDefault(p => SameRelativePath(p.DocumentRelativePath, projectRelativePath));
            if (pane == null) return;

            bool wasSelected = ReferenceEquals(SelectedDocument, pane);
            IDocument document = pane.Document;
            IFile file = document.File;
            DocumentPanes.Remove(pane);
            pane.Dispose();
            // The file replaces its document with a fresh one read from disk.
            document.Discard();

            if (file.IsDocumentOpenable)
            {
                DocumentPaneVM reloaded = GetOrCreatePaneForDocument(file.Document);
                if (wasSelected) BringIntoView(reloaded);
            }
        }

        public void ShowAssessmentOutput()
        {
            m_assessmentOutput.IsVisible = true;
            m_assessmentOutput.IsActive = true;
        }

        #endregion

        #region Links

        /// <summary>
        /// Opens the linked document (and selects the linked item). When the current project does
        /// not hold it, the project recorded for the document, or else the recent project named by
        /// the link or holding the document, is opened first.
        /// </summary>
        public Task OpenDeepLinkAsync(PelteRaDeepLink link)
        {
            if (TryOpenLinkTarget(link)) return Task.CompletedTask;

            string? projectPath = m_documentLocations.Find(link.DocumentId)?.ProjectPath
                ?? RecentProjectLocator.Locate(RecentProjects.Select(r => r.FilePath), link.ProjectName, link.DocumentId);
            if (projectPath != null)
            {
                OpenFile(projectPath, true);
                if (TryOpenLinkTarget(link)) return Task.CompletedTask;
            }

            MessageBox.Show("The linked document was not found.", "Open Link", MessageBoxButton.OK, MessageBoxImage.Warning);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Follows a peltera:// hyperlink into the current project; false when its document is not
        /// there.
        /// </summary>
        public bool TryNavigateToProjectTarget(string target)
        {
            return PelteRaDeepLink.TryParse(target, out PelteRaDeepLink? link) && TryOpenLinkTarget(link);
        }

        /// <summary>
        /// The structured documents of the current project a hyperlink can point to.
        /// </summary>
        public IEnumerable<(string Title, Func<string> ResolveTarget)> GetHyperlinkTargetDocuments()
        {
            if (CurrentProject == null) return Enumerable.Empty<(string Title, Func<string> ResolveTarget)>();

            return ProjectItemContainerVM.CollectStructuredDocuments(CurrentProject).Documents
                .Select(d => (d.File.ProjectRelativePath, (Func<string>)(() => RichTextHyperlinkTarget.ForDocument(d.UniqueId))))
                .ToList();
        }

        #endregion

        #region Export and import

        public void ExportDocumentsAsReqIf(IReadOnlyList<IStructuredDocument> documents, string defaultFileName, string containerName)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "ReqIF archive (*.reqifz)|*.reqifz|ReqIF file (*.reqif)|*.reqif",
                Title = "Export ReqIF",
                OverwritePrompt = true,
                FileName = defaultFileName,
                AddExtension = true
            };
            if (dialog.ShowDialog() != true) return;

            try
            {
                // Only the archive can carry the embedded images.
                bool useContainer = dialog.FileName.EndsWith(".reqifz", StringComparison.OrdinalIgnoreCase);
                ReqIfExportResult result = ReqIfExporter.Export(documents, containerName, useContainer);
                ReqIfWriter.Write(result.ReqIf, dialog.FileName);
                SetStatusInfo($"Exported {documents.Count} document(s) to '{Path.GetFileName(dialog.FileName)}'.");
                if (result.Notes.Count > 0)
                {
                    MessageBox.Show(string.Join("\n", result.Notes), "Export ReqIF", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception exception)
            {
                MessageBox.Show("An error occurred while exporting ReqIF:\n" + exception.Message, "Export ReqIF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes the evidence pack of one baseline (or of the whole project when
        /// <paramref name="baselineId"/> is null) to a zip the user picks.
        /// </summary>
        public async Task ExportEvidencePackAsync(string baselineId, string baselineName)
        {
            IProject? project = CurrentProject;
            if (project == null) return;

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Evidence pack (*.zip)|*.zip",
                Title = "Export evidence pack",
                OverwritePrompt = true,
                FileName = $"{project.Name} {baselineName} evidence",
                AddExtension = true
            };
            if (dialog.ShowDialog() != true) return;

            try
            {
                string repoRoot = m_git.DiscoverRepositoryRoot(project.ContainerFullPath) ?? string.Empty;
                ICurrentUser user = CurrentUser.Load();
                string exportedBy = user.DisplayName;
                string packPath = dialog.FileName;
                // Seals are verified against the project's trust records, as the Baselines pane does.
                var exporter = new EvidencePackExporter(new ProjectVersioningService(signing: m_trust.SigningFor(repoRoot, user)));
                EvidencePackResult result = await Task.Run(() => exporter.Export(repoRoot, project.Name, exportedBy, packPath, baselineId));
                MessageBox.Show(result.Summary, "Export evidence pack", MessageBoxButton.OK,
                    result.SealsBroken > 0 || !result.ActivityLogChainOk ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "Export evidence pack", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Imports a CycloneDX SBOM file as a new structured document in the container (the project
        /// when null) and opens it.
        /// </summary>
        public async Task ImportSbomFileAsync(string path, IProjectItemContainer? container)
        {
            IProjectItemContainer? folder = container ?? CurrentProject;
            if (folder == null) return;

            try
            {
                byte[] body = await File.ReadAllBytesAsync(path);
                if (!SbomStrDocCodec.CanImport(body))
                {
                    MessageBox.Show($"'{Path.GetFileName(path)}' is not a CycloneDX SBOM.", "Import SBOM", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                IFile file = SbomStrDocCodec.ImportToStrDoc(body, folder, Path.GetFileNameWithoutExtension(path));
                RefreshFolderSubtree(folder);
                OpenDocument(file.Document);
            }
            catch (Exception exception)
            {
                MessageBox.Show("The SBOM could not be imported:\n" + exception.Message, "Import SBOM", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Projects the FIT results of an .sfit file into a new structured document in the
        /// container (the project when null) and opens it.
        /// </summary>
        public Task ProjectFitResultsAsync(string sfitPath, IProjectItemContainer? container)
        {
            IProjectItemContainer? folder = container ?? CurrentProject;
            if (folder == null) return Task.CompletedTask;

            try
            {
                string documentName = new FitStrDocProjection(folder).Project(sfitPath);
                RefreshFolderSubtree(folder);
                IFile? file = folder.Items.OfType<IFile>().FirstOrDefault(f =>
                    string.Equals(Path.GetFileNameWithoutExtension(f.Name), documentName, StringComparison.OrdinalIgnoreCase));
                if (file?.IsDocumentOpenable == true)
                {
                    OpenDocument(file.Document);
                }
                SetStatusInfo($"FIT results projected into '{documentName}'.");
            }
            catch (Exception exception)
            {
                MessageBox.Show("The FIT results could not be projected:\n" + exception.Message, "FIT Results", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return Task.CompletedTask;
        }

        #endregion

        #region Private/Protected

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The project's explorer and open-documents state is kept for the next session.
                SaveProjectUserSettings();
                FeatureManager.FeatureUpdated -= OnFeatureUpdatedEvent;
                m_autoCheckpoint.RevisionRecorded -= OnRevisionRecordedEvent;
                m_autoRefreshTimer.Stop();
                m_autoRefreshTimer.Tick -= OnAutoRefreshTimerTickEvent;
                m_projectWatcher?.Dispose();
                // Saves still waiting for a checkpoint are committed before the service goes.
                m_autoCheckpoint.FlushAndWait();
                m_autoCheckpoint.Dispose();
                foreach (DocumentPaneVM pane in DocumentPanes) pane.Dispose();
                DocumentPanes.Clear();
                JiraStatus.Dispose();
                SyncStatus.Dispose();
                foreach (ToolPaneVM tool in Tools) tool.Dispose();
                m_currentProject?.Dispose();
            }
            base.Dispose(disposing);
        }

        private void OpenProject(string projectPath, bool create, bool addToRecentProjects)
        {
            IProject? project = null;
            try
            {
                project = ServiceProvider.GetGlobalService<IProjectManager>().NewProject(projectPath, create);
                if (project == null) return;
                // Set before the project, because the explorer reads its remembered state when the
                // project changes.
                ProjectUserSettings = new ProjectUserSettings(project.ContainerFullPath);
            }
            catch (Exception exception)
            {
                project?.Dispose();
                MessageBox.Show($"The project '{projectPath}' could not be opened:\n" + exception.Message, "Open Project", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            CurrentProject = project;
            SetStatusInfo($"Opened project '{project.Name}'.");
            if (addToRecentProjects)
            {
                AddToRecentProjects(project.FullPath);
            }
            // Remembers which project holds each document, so deep links can find it later.
            m_documentLocations.Record(project.FullPath, project.Name,
                ProjectItemContainerVM.CollectStructuredDocuments(project).Documents.Select(d => (d.UniqueId, d.File.FullPath)));
            RestoreOpenDocuments();
        }

        private void SaveProjectUserSettings()
        {
            if (ProjectUserSettings == null) return;

            var nodes = ProjectUserSettings.ProjectExplorerSettings.Nodes;
            nodes.Clear();
            nodes.AddRange(ProjectTool.CollectExpandedPaths().Select(path => new NodeUserSettings(true, path)));
            ProjectUserSettings.SaveProjectExplorerSettings();
            ProjectUserSettings.SaveOpenDocumentsSettings(DocumentPanes.Select(p => p.ContentId), SelectedDocument?.ContentId);
        }

        private void RestoreOpenDocuments()
        {
            var settings = ProjectUserSettings?.OpenDocumentsSettings;
            if (settings == null) return;

            DocumentPaneVM? active = null;
            foreach (string documentId in settings.OpenDocuments)
            {
                // Documents that left the project since are skipped.
                if (!Guid.TryParse(documentId, out Guid id) || ProjectTool.FindOpenableDocument(id) is not IDocument document) continue;

                DocumentPaneVM pane = GetOrCreatePaneForDocument(document);
                if (documentId == settings.ActiveDocument) active = pane;
            }

            active ??= DocumentPanes.LastOrDefault();
            if (active != null)
            {
                BringIntoView(active);
            }
        }

        private bool TryOpenLinkTarget(PelteRaDeepLink link)
        {
            if (ProjectTool.FindOpenableDocument(link.DocumentId) is not IDocument document) return false;

            DocumentPaneVM pane = GetOrCreatePaneForDocument(document);
            BringIntoView(pane);
            if (link.ItemId is Guid itemId && pane is StructuredDocumentVM structuredDocument)
            {
                structuredDocument.TrySelectItem(itemId);
            }
            return true;
        }

        private static bool TrySave(DocumentPaneVM pane)
        {
            try
            {
                pane.Save();
                return true;
            }
            catch (Exception exception)
            {
                MessageBox.Show($"'{pane.DocumentName}' could not be saved:\n" + exception.Message, "Save Document", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        private static void RefreshChildrenRecursive(ProjectItemContainerVM node)
        {
            node.RefreshChildren();
            foreach (ProjectItemContainerVM child in node.Items.OfType<ProjectItemContainerVM>())
            {
                RefreshChildrenRecursive(child);
            }
        }

        private static IFile? FindFile(IProjectItemContainer container, string fullPath)
        {
            foreach (IProjectItem item in container.Items)
            {
                if (item is IFile file && SamePath(file.FullPath, fullPath)) return file;
                if (item is IProjectItemContainer sub && FindFile(sub, fullPath) is IFile found) return found;
            }
            return null;
        }

        /// <summary>
        /// The project recorded as holding the structured document file, from the document id the
        /// file declares; null when there is none or the file cannot be read.
        /// </summary>
        private string? FindOwningProject(string documentPath)
        {
            try
            {
                return Guid.TryParse((string?)XElement.Load(documentPath).Attribute("id"), out Guid documentId)
                    ? m_documentLocations.Find(documentId)?.ProjectPath : null;
            }
            catch (Exception)
            {
                // Such a file is reported as not part of the open project.
                return null;
            }
        }

        private static bool SamePath(string a, string b) =>
            string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

        private static bool SameRelativePath(string a, string b) =>
            string.Equals(a.Replace('\\', '/').Trim('/'), b.Replace('\\', '/').Trim('/'), StringComparison.OrdinalIgnoreCase);

        private void LoadRecentProjects()
        {
            RecentProjects.Clear();
            foreach (string path in ServiceProvider.GetGlobalService<IJumpListManager>().GetRecentProjects().Where(File.Exists))
            {
                RecentProjects.Add(new RecentProjectItemVM(path, this));
            }
        }

        private void AddToRecentProjects(string projectPath)
        {
            IJumpListManager jumpList = ServiceProvider.GetGlobalService<IJumpListManager>();
            jumpList.SetRecentProjects(RecentProjectsStore.Push(jumpList.GetRecentProjects(), projectPath));
            LoadRecentProjects();
        }

        /// <summary>
        /// Watches the project folder for new and renamed entries; the tree is refreshed once the
        /// changes have settled, unless refreshing is suspended.
        /// </summary>
        private void WatchProjectFiles(IProject? project)
        {
            m_projectWatcher?.Dispose();
            m_projectWatcher = null;
            m_autoRefreshTimer.Stop();
            if (project == null || !Directory.Exists(project.ContainerFullPath)) return;

            m_projectWatcher = new FileSystemWatcher(project.ContainerFullPath)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
            };
            m_projectWatcher.Created += OnProjectFilesChangedEvent;
            m_projectWatcher.Renamed += OnProjectFilesChangedEvent;
            m_projectWatcher.EnableRaisingEvents = true;
        }

        private void OnProjectFilesChangedEvent(object sender, FileSystemEventArgs e)
        {
            // Raised on a pool thread; every event restarts the delay on the UI thread.
            m_dispatcher.BeginInvoke(() =>
            {
                m_autoRefreshTimer.Stop();
                m_autoRefreshTimer.Start();
            });
        }

        private void OnAutoRefreshTimerTickEvent(object? sender, EventArgs e)
        {
            m_autoRefreshTimer.Stop();
            if (m_autoRefreshSuspensions == 0)
            {
                RefreshFolderSubtree(CurrentProject);
            }
        }

        private void OnSelectedDocumentHistoryChangedEvent(IUndoRedoActionManager manager)
        {
            m_undoCommand.RaiseCanExecuteChanged();
            m_redoCommand.RaiseCanExecuteChanged();
        }

        private void OnRevisionRecordedEvent()
        {
            m_dispatcher.BeginInvoke(RefreshVersioningState);
        }

        private void OnFeatureUpdatedEvent(string featureId)
        {
            ProjectTool.OnFeatureUpdated(featureId);
            m_exportAsPdfCommand.RaiseCanExecuteChanged();
            m_printCommand.RaiseCanExecuteChanged();
            m_exportAsExcelCommand.RaiseCanExecuteChanged();
            m_importJiraCommand.RaiseCanExecuteChanged();
            m_jiraSettingsCommand.RaiseCanExecuteChanged();
            m_refreshJiraCommand.RaiseCanExecuteChanged();
        }

        private void OnOpenProject()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = $"PelteRa projects (*{IProject.FILE_EXTENSION})|*{IProject.FILE_EXTENSION}",
                Title = "Open Project"
            };
            if (dialog.ShowDialog() == true)
            {
                OpenFile(dialog.FileName, true);
            }
        }

        private void OnNewProject()
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = $"PelteRa projects (*{IProject.FILE_EXTENSION})|*{IProject.FILE_EXTENSION}",
                Title = "New Project",
                AddExtension = true
            };
            if (dialog.ShowDialog() != true || !TryCloseProject()) return;

            OpenProject(dialog.FileName, true, true);
        }

        private void OnExportAsPdf()
        {
            (SelectedDocument as IExportableAsPdf)?.ExportAsPdf();
        }

        private void OnPrint()
        {
            (SelectedDocument as IPrintable)?.Print();
        }

        private void OnExportAsExcel()
        {
            (SelectedDocument as IExportableAsExcel)?.ExportAsExcel();
        }

        /// <summary>
        /// Writes the selected SBOM document back out as CycloneDX to a file the user picks.
        /// </summary>
        private void OnExportSbom()
        {
            if (SelectedDocument?.Document is not IStructuredDocument document) return;

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "CycloneDX SBOM (*.cdx.json)|*.cdx.json",
                Title = "Export SBOM",
                OverwritePrompt = true,
                FileName = Path.GetFileNameWithoutExtension(document.File.Name) + ".cdx.json",
                AddExtension = true
            };
            if (dialog.ShowDialog() != true) return;

            try
            {
                File.WriteAllBytes(dialog.FileName, SbomStrDocCodec.ExportFromStrDoc(document));
                SetStatusInfo($"Exported the SBOM to '{Path.GetFileName(dialog.FileName)}'.");
            }
            catch (Exception exception)
            {
                MessageBox.Show("The SBOM could not be exported:\n" + exception.Message, "Export SBOM", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnOpenConfiguration()
        {
            (SelectedDocument as IDocumentWithConfigurationPaneVM)?.ShowConfiguration();
        }

        private void OnOpenAssessment()
        {
            AssessmentTool.IsVisible = true;
            AssessmentTool.IsActive = true;
        }

        private void OnSync()
        {
            IProject? project = CurrentProject;
            if (project == null) return;

            string? repoPath = m_git.DiscoverRepositoryRoot(project.ContainerFullPath);
            if (repoPath == null)
            {
                MessageBox.Show("This project is not keeping records yet, so there is nothing to sync.", "Sync", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Getting updates changes files on disk, so the project is read again afterwards.
            ServiceProvider.GetGlobalService<ISyncDialogService>().ShowSync(repoPath, ReloadCurrentProject);
            SyncStatus.RequestRefresh();
        }

        /// <summary>
        /// The Jira commands need an open project and the Jira integration licensed.
        /// </summary>
        private bool CanUseJira() => CurrentProject != null && FeatureManager.IsJiraIntegrationEnabled;

        private void OnJiraSettings()
        {
            IProject? project = CurrentProject;
            if (project == null) return;

            ServiceProvider.GetGlobalService<IJiraDialogService>().ShowJiraSettings(project.ContainerFullPath);
            JiraStatus.RequestRefresh();
        }

        /// <summary>
        /// A client for the project's bound Jira site; null (after pointing the user at the Jira
        /// settings) when the project is not bound or no credential is stored.
        /// </summary>
        private JiraClient? CreateJiraClient(IProject project, out JiraProjectBinding? binding)
        {
            binding = JiraProjectBinding.Load(project.ContainerFullPath);
            string? host = binding == null ? null : JiraCredentialService.HostOf(binding.BaseUrl);
            (string Email, string Token)? credential = host == null ? null : new JiraCredentialService().Get(host);
            if (binding == null || credential == null)
            {
                MessageBox.Show("Bind this project to your Jira site first (site URL, project key and your API token).", "Jira", MessageBoxButton.OK, MessageBoxImage.Information);
                JiraSettingsCommand.Execute(null);
                return null;
            }
            return new JiraClient(binding.BaseUrl, credential.Value.Email, credential.Value.Token);
        }

        private async Task OnImportJiraAsync()
        {
            IProject? project = CurrentProject;
            if (project == null) return;

            using JiraClient? client = CreateJiraClient(project, out JiraProjectBinding? binding);
            if (client == null || binding == null) return;

            var importVM = new JiraImportVM(client, binding.ProjectKey);
            if (!ServiceProvider.GetGlobalService<IJiraDialogService>().ShowImport(importVM) || !importVM.Accepted) return;

            try
            {
                var options = new JiraImportOperations.ImportOptions(importVM.Jql!.Trim(), importVM.MaxIssues, importVM.DocumentName!.Trim(),
                    importVM.OutputFolder?.Trim() ?? string.Empty, binding.ProjectKey);
                JiraImportOperations.ImportResult result = await JiraImportOperations.ImportAsync(project, client, options);
                RefreshFolderSubtree(project);
                // A refreshed document that is open shows the new rows; a new one is opened.
                ReloadOpenDocument(result.DocumentRelativePath);
                IFile? file = FindFile(project, Path.Combine(project.ContainerFullPath, result.DocumentRelativePath));
                if (file?.IsDocumentOpenable == true)
                {
                    OpenDocument(file.Document);
                }

                string summary = JiraImportOperations.Summarize(result);
                JiraStatus.ReportOperation(summary);
                MessageBox.Show(string.Join("\n", result.Log.Prepend(summary)), "Import from Jira", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception exception)
            {
                MessageBox.Show("The Jira import failed:\n" + exception.Message, "Import from Jira", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task OnRefreshJiraAsync()
        {
            IProject? project = CurrentProject;
            if (project == null) return;

            using JiraClient? client = CreateJiraClient(project, out JiraProjectBinding? binding);
            if (client == null || binding == null) return;

            try
            {
                SetStatusInfo("Refreshing Jira statuses…");
                JiraSyncOperations.RefreshResult result = await JiraSyncOperations.RefreshAsync(project, client, binding.ProjectKey);
                foreach (string path in result.TouchedDocumentPaths)
                {
                    ReloadOpenDocument(path);
                }

                SetStatusInfo(result.Log[0]);
                JiraStatus.ReportOperation(result.Log[0]);
                MessageBox.Show(string.Join("\n", result.Log), "Refresh Jira statuses", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception exception)
            {
                SetStatusInfo("Refreshing Jira statuses failed.");
                MessageBox.Show("The Jira statuses could not be refreshed:\n" + exception.Message, "Refresh Jira statuses", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnSendForReview()
        {
            RunLifecycleStep("review.request", "Send for review",
                (repoRoot, path, fullPath, user, gate) => Lifecycle(repoRoot, user).SendForReview(repoRoot, path, fullPath, user.DisplayName));
        }

        private void OnApproveDocument()
        {
            RunLifecycleStep("review.approve", "Approve document", ApproveDocument);
        }

        /// <summary>
        /// Withdrawing asks no permit: the lifecycle lets only the first signer withdraw.
        /// </summary>
        private void OnWithdrawApproval()
        {
            RunLifecycleStep(null, "Withdraw approval",
                (repoRoot, path, fullPath, user, gate) => Lifecycle(repoRoot, user).Withdraw(repoRoot, path, fullPath, user.DisplayName, user.KeyId));
        }

        private void OnReopenDocument()
        {
            RunLifecycleStep("review.reopen", "Reopen document",
                (repoRoot, path, fullPath, user, gate) => Lifecycle(repoRoot, user).Reopen(repoRoot, path, fullPath, user.DisplayName));
        }

        /// <summary>
        /// Runs one review step on the selected structured document as saved, under the governance
        /// permit for <paramref name="capability"/> (none when null), then shows its signature page
        /// again. A step returning null was declined.
        /// </summary>
        private void RunLifecycleStep(string? capability, string caption,
            Func<string, string, string, ICurrentUser, PolicyDecision?, EffectiveLifecycle?> step)
        {
            if (SelectedDocument is not StructuredDocumentVM pane) return;

            string? repoRoot = CurrentProject == null ? null : m_git.DiscoverRepositoryRoot(CurrentProject.ContainerFullPath);
            if (repoRoot == null)
            {
                MessageBox.Show("This project is not keeping records yet, so its documents cannot be reviewed or signed.", caption, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (pane.HasUnsavedChanges)
            {
                MessageBox.Show($"Save '{pane.DocumentName}' first: the review covers the document as it is saved.", caption, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The same permit (and guided waiver) as the baseline commands, for this document's path.
            PolicyDecision? gate = null;
            if (capability != null && (gate = VersionsTool.Baselines.Gate(capability, caption, pane.DocumentRelativePath)) == null) return;

            try
            {
                if (step(repoRoot, pane.DocumentRelativePath, pane.Document.File.FullPath, CurrentUser.Load(), gate) == null) return;

                RefreshSignaturePage(pane);
                SetStatusInfo($"{caption}: '{pane.DocumentName}' is {pane.SignaturePage?.State ?? "Draft"}.");
            }
            catch (SigningCancelledException)
            {
                // Cancelling the sign-in is a decision, not a failure.
            }
            catch (Exception exception)
            {
                MessageBox.Show($"{caption} failed:\n" + exception.Message, caption, MessageBoxButton.OK, MessageBoxImage.Error);
                // A refused step may still have recorded that the document changed since it was reviewed.
                RefreshSignaturePage(pane);
            }
        }

        /// <summary>
        /// Approving is signed as a baseline's seal is: policy judgement, user confirmation, key
        /// enrolment, then signing; the waiver is consumed only after a successful sign. Null when
        /// the policy refuses or the user cancels.
        /// </summary>
        private EffectiveLifecycle? ApproveDocument(string repoRoot, string path, string fullPath, ICurrentUser user, PolicyDecision? gate)
        {
            // The project's four-eyes setting, read fresh, decides how many distinct people must sign.
            ProjectPolicy? policy = new ProjectPolicyService().Load(repoRoot).Policy;
            PolicyRequirement required = policy?.RequirementOf("review.approve") ?? new PolicyRequirement(0, 1, false);
            DocumentLifecycleRecord? record = Lifecycle(repoRoot, user).Load(repoRoot, path);
            TrustStore trust = m_trust.Load(repoRoot);
            // The last save receipt names the author only while it still covers the bytes on disk.
            SaveReceipt? receipt = record?.LastKnownHash != null
                && string.Equals(record.LastKnownHash, DocumentLifecycleService.TryComputeContentHash(fullPath), StringComparison.OrdinalIgnoreCase) ? record.Receipt : null;

            RuleVerdict judgement = ProcessRules.JudgeSignature(
                policy, required, path,
                existing: record?.Approvals ?? Array.Empty<ApprovalRecord>(),
                candidate: new SignerIdentity(user.UserId, user.DisplayName, user.KeyId),
                lastTouchedBy: receipt == null ? null : new SignerIdentity(receipt.Actor, receipt.Actor, receipt.KeyId),
                resolveUserId: (keyId, _) => keyId == null ? null : trust.Find(keyId)?.UserId,
                underWaiver: gate?.WaiverId != null);
            if (!judgement.Ok)
            {
                MessageBox.Show(judgement.Reason, "Approve document", MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }

            string note = judgement.Reason.Length == 0 ? string.Empty : "\n\n" + judgement.Reason;
            if (MessageBox.Show($"Approve and sign '{Path.GetFileName(path)}' as {user.DisplayName} — {SigningTiers.Label(user.Tier)}?{note}\n\n" +
                    "This records a tamper-evident sign-off over the document's content hash.",
                    "Approve document", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                return null;
            }

            // Before the first signature, or every verification of this project would judge the new key unsigned.
            m_trust.EnsureEnrolled(repoRoot, user);
            EffectiveLifecycle result = Lifecycle(repoRoot, user).Approve(repoRoot, path, fullPath, user.DisplayName, "Approver", "Approved",
                gate?.WaiverId, gate?.WaiverId != null ? 1 : judgement.Required, gate?.DelegationId);
            if (gate?.WaiverId != null)
            {
                m_waivers.Consume(repoRoot, user, gate.WaiverId, path);
            }
            return result;
        }

        /// <summary>
        /// Shows the document's signature page from its lifecycle as it stands on disk; none when
        /// the project keeps no records or the document was never reviewed.
        /// </summary>
        private void RefreshSignaturePage(StructuredDocumentVM pane)
        {
            try
            {
                string? repoRoot = CurrentProject == null ? null : m_git.DiscoverRepositoryRoot(CurrentProject.ContainerFullPath);
                if (repoRoot == null) return;

                ICurrentUser user = CurrentUser.Load();
                DocumentLifecycleService lifecycle = Lifecycle(repoRoot, user);
                EffectiveLifecycle effective = lifecycle.Resolve(repoRoot, pane.DocumentRelativePath, pane.Document.File.FullPath, user.DisplayName);
                pane.SignaturePage = SignaturePageVM.TryCreate(effective, pane.DocumentName, lifecycle.VerifyApprovals(repoRoot, pane.DocumentRelativePath));
            }
            catch (Exception exception)
            {
                // Opening the document does not fail because its records could not be read.
                pane.SignaturePage = null;
                SetStatusInfo($"The signatures of '{pane.DocumentName}' could not be read: {exception.Message}");
            }
        }

        /// <summary>
        /// Signs (and verifies) as the user in this project, judged against its trust store.
        /// </summary>
        private DocumentLifecycleService Lifecycle(string repoRoot, ICurrentUser user) => new(m_trust.SigningFor(repoRoot, user));

        /// <summary>
        /// Ends one suspension of the automatic refresh; disposing twice ends it once.
        /// </summary>
        private sealed class AutoRefreshSuspension : IDisposable
        {
            private WorkspaceVM? m_workspace;

            public AutoRefreshSuspension(WorkspaceVM workspace)
            {
                m_workspace = workspace;
            }

            public void Dispose()
            {
                if (m_workspace == null) return;
                m_workspace.m_autoRefreshSuspensions--;
                m_workspace = null;
            }
        }

        #endregion
    }
}
