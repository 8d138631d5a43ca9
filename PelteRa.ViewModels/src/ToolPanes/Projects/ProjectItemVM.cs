using GongSolutions.Wpf.DragDrop;
using InplaceEditBoxLib.Events;
using InplaceEditBoxLib.Interfaces;
using PelteRa.Models.Common.Documents;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Issues;
using PelteRa.Models.Projects;
using PelteRa.Services.Configuration;
using PelteRa.Services.Git;
using PelteRa.ViewModels.Services.Clipboard;
using PelteRa.ViewModels.Services.Documents;
using PelteRa.ViewModels.Services.Export;
using PelteRa.ViewModels.Services.FileDiff;
using PelteRa.ViewModels.Services.Git;
using PelteRa.ViewModels.Services.Governance;
using PelteRa.ViewModels.Services.Versioning;
using PelteRa.ViewModels.ToolPanes.Projects.Actions;
using PelteRa.ViewModels.ToolPanes.Projects.Errors;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Utilities.DotNet;
using Utilities.DotNet.Collections;
using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.Observables;
using Utilities.DotNet.Services;
using Utilities.DotNet.UndoRedo;
using Utilities.DotNet.WPF.Commands;
using Utilities.DotNet.WPF.Common;
using PelteRa.ViewModels.Services.Errors;
using UserNotification.Events;
using UserNotification.Interfaces;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using FileVersionInfo = PelteRa.Services.Git.FileVersionInfo;

namespace PelteRa.ViewModels.ToolPanes.Projects
{
    /// <summary>
    /// Base class for project items, such as Projects, folders, models, scripts, files
    /// </summary>
    public abstract class ProjectItemVM : ObservableDisposableObject, IErrorSource, INotifyPropertyChanged, IDropTarget, IEditBox, INotifyableViewModel
    {
        #region Fields

        protected const int GROUP_FOLDER                            = 0;
        protected const int GROUP_FILE                              = 1;
        private   const int SORT_FOLDER                             = 0;
        private   const int SORT_STRUCTURED_DOCUMENT                = 1;
        private   const int SORT_OTHER_FILE                         = 2;

        private readonly ObservableList<ProjectItemVM>              m_items                         = new ObservableList<ProjectItemVM>();
        private          bool                                       m_isExpanded                    = true;
        private          string                                     m_name;
        private          bool                                       m_isSelected;
        private readonly ListEx<IErrorInfo>                         m_errors                        = new ListEx<IErrorInfo>();

        private          bool                                       m_isExcluded;
        private          bool                                       m_isCut;
        private          bool                                       m_isFindMatch;
        private          bool                                       m_isCurrentFindMatch;

        private bool                                                m_disposed;
        private IDocument                                           m_markerSavedDoc;
        private readonly List<ProjectItemErrorInfo>                 m_markerErrors                  = new List<ProjectItemErrorInfo>();
        private          DocumentPaneVM                             m_liveEditPane;
        private          DispatcherTimer                            m_liveScanTimer;
        private          ICommand                                   m_cutItemCommand;
        private          ICommand                                   m_copyItemCommand;
        private          ICommand                                   m_pasteItemCommand;
        private          ICommand                                   m_addFolderCommand;
        private          ICommand                                   m_addStructuredDocumentCommand;
        private          IDelegateCommand                           m_openCommand;
        private          ICommand                                   m_restoreExcludedItemsCommand;
        private          ICommand                                   m_exportReqIfCommand;
        private          ICommand m_exportAsExcelCommand;
        private          ICommand m_projectFitResultsCommand;
        private          ICommand m_repairDocumentCommand;
        private readonly IGitService                                m_gitService                    = new GitService();
        private readonly IGitHistoryService                         m_historyService                = new GitHistoryService();
        private          bool                                       m_renameOnLoad;
        private          ICommand                                   m_gitUpdateCommand;
        private          ProjectItemContainerVM                     m_container;
        private          bool? m_isInGitRepositoryCache;

        #endregion Fields

        /////////////////////////////////////////////////////////////////////////////////
        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="modelItem">Model item</param>
        /// <param name="container">Project item container</param>
        /// <param name="workspace">Workspace</param>
        /// <param name="actionManager">Undo / redo action manager</param>
        /// <param name="renameOnLoad">True to rename the item immediately it's loaded</param>
        private protected ProjectItemVM(IProjectItem modelItem, ProjectItemContainerVM container, WorkspaceVM workspace, IUndoRedoActionManager actionManager, bool renameOnLoad)
        {
            // Initialize Object
            ModelItem = modelItem; 
            Name = modelItem.Name;
            // Setting Container runs OnContainerChanged. That adds this item to the container's
            // children, links the model item to the container's model and registers errors. For
            // the project root the container is null and none of this happens.
            Container = container;
            Workspace = workspace;
            ActionManager = actionManager;
            m_renameOnLoad = renameOnLoad;

            // Initialize Commands
            CutItemCommand = new DelegateCommand(OnCutItem, () => Container != null);
            // Copy is offered only for openable structured documents. Cut works for any item
            // except the project root.
            CopyItemCommand = new DelegateCommand(OnCopyItem, CanCopyItem);
            PasteItemCommand = new DelegateCommand(OnPasteItem, CanPasteItem);
            ItemRenamedCommand = new DelegateCommand<Tuple<string, object>>(p => OnItemRenamed(p));
            ItemRenameCancelledCommand = new DelegateCommand<object>(p => OnItemRenameCancelled());
            StartRenameCommand = new DelegateCommand(OnStartRename);
            ShowInExplorerCommand = new DelegateCommand(OnShowInExplorer);
            // Enabled only while a repository root provider is set and returns a root.
            ShowEffectivePolicyCommand = new DelegateCommand(OnShowEffectivePolicy, () => GovernanceGate.RepoRootProvider?.Invoke() != null);
            // Delete and exclude exist only for items with a container, so the project root cannot
            // be removed or hidden and these commands are null on it.
            if (Container != null)
            {
                // This is not the Project
                DeleteCommand = new DelegateCommand(OnDelete);
                ExcludeFromListingCommand = new DelegateCommand(OnExcludeFromListing);
            }

            // Subscribe to model issues before we create the corresponding view model issues
            IsExcluded = ProjectExclusions.IsExcluded(ProjectRoot, ExclusionKey);

            // Order matters. Model issues must be turned into view model errors before
            // RegisterErrors copies m_errors into the global collector. When the Container setter
            // ran earlier in this constructor, m_errors was still empty, so nothing was registered
            // then.
            ProcessModelIssues();
            RegisterErrors();
            // Marker errors are registered with the collector by AddMarkerErrors itself, not
            // through RegisterErrors, so starting the scan after registration does not add them
            // twice.
            ScheduleContentMarkerScan();
            SubscribeMarkerRescan();
            if (ModelItem is IFile modelFile && modelFile.FileType == IFile.EFileType.StructuredDocument)
            {
                Workspace.DocumentPanes.CollectionChanged += OnDocumentPanesChanged;
                RefreshLiveEditSubscription();
            }

            // Initialize sorting
            ItemsView.SortDescriptions.Add(new SortDescription(propertyName: nameof(SortRank), direction: ListSortDirection.Ascending));
            ItemsView.SortDescriptions.Add(new SortDescription(propertyName: nameof(Name), direction: ListSortDirection.Ascending));
            ItemsView.Filter = o =>
            {
                ProjectItemVM item = o as ProjectItemVM;
                // Excluded children are hidden by this filter. Non-project-item entries are always
                // shown.
                return item == null || !item.IsExcluded;
            };
            // --- Initialize Git Commands ---
            GitCommitCommand = new DelegateCommand(OnGitCommit);
            GitLabelCommand = new DelegateCommand(OnGitLabel);
            GitRecoverCommand = new DelegateCommand(OnGitRecover);
            SetRepositoryHereCommand = new DelegateCommand(OnSetRepositoryHere);
            // --- Engineer Ribbon Version Control (Document) commands ---
            VcCommitFileCommand = new DelegateCommand(OnVcCommitFile);
            VcCreateVersionCommand = new DelegateCommand(OnVcCreateVersion);
            VcShowDocumentHistoryCommand = new DelegateCommand(OnVcShowVersionHistory);
            VcShowFileHistoryCommand = new DelegateCommand(OnVcShowFileHistory);
            VcCompareWithPreviousCommand = new DelegateCommand(OnVcCompareWithPrevious);
            // Compare-with-selected and restore both open file history, where a version is picked.
            VcCompareWithSelectedCommand = new DelegateCommand(OnVcShowFileHistory);
            VcMergeVersionCommand = new DelegateCommand(OnVcMergeVersion);
            VcRestoreVersionCommand = new DelegateCommand(OnVcShowFileHistory);
            VcShowChangeLogCommand = new DelegateCommand(OnVcShowChangeLog);
            VcTagAsBaselineCommand = new DelegateCommand(() => ShowNotImplemented("Create Baseline"));
            // --- Engineer Ribbon Version Control (Folder) commands ---
            VcFolderCommitCommand = new DelegateCommand(OnVcFolderCommit);
            VcFolderShowHistoryCommand = new DelegateCommand(OnVcFolderShowHistory);
            // The folder compare, history and restore commands all open the folder history view.
            VcFolderCompareWithPreviousCommand = new DelegateCommand(() => Workspace.VersionsTool.ShowFileHistory(FullPath, isFolder: true));
            VcFolderCompareWithSelectedCommand = new DelegateCommand(() => Workspace.VersionsTool.ShowFileHistory(FullPath, isFolder: true));
            VcFolderShowChangedFilesCommand = new DelegateCommand(OnVcShowChangedFiles);
            VcFolderRestoreVersionCommand = new DelegateCommand(() => Workspace.VersionsTool.ShowFileHistory(FullPath, isFolder: true));
            VcFolderTagAsBaselineCommand = new DelegateCommand(OnVcFolderTagAsBaseline);
            VcFolderExportChangeLogCommand = new DelegateCommand(OnVcFolderExportChangeLog);

            // Always set expanded at construction. Until children are added, IsExpanded still
            // reads false.
            IsExpanded = true;
        }

        /////////////////////////////////////////////////////////////////////////////////
        #endregion Constructors



        /////////////////////////////////////////////////////////////////////////////////
        #region Properties


        #region Overrides


        public abstract EType Type { get; }
        public abstract int Group { get; }

        #endregion Overrides

        internal abstract IEnumerable<IDocument> OpenableDocuments { get; }

        public string Name
        {
            get { return m_name; }
            set
            {
                // The comparison is ordinal, so a case-only rename such as "plan" to "Plan" still
                // counts as a change.
                if (string.Equals(m_name, value, StringComparison.Ordinal))
                {
                    return;
                }
                m_name = value;
                OnPropertyChanged(nameof(DisplayedName));
                // The explicit interface property is raised under its fully qualified name so
                // bindings to IErrorSource.WorkspaceName refresh. OnNameChanged raises the short
                // name as well.
                OnPropertyChanged("PelteRa.ViewModels.Services.Errors.IErrorSource.WorkspaceName");
                OnPropertyChanged(nameof(TraceInfo));
                OnNameChanged();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Returns the name that should be displayed. Change this as needed.
        /// </summary>
        public virtual string DisplayedName
        {
            get { return Name; }
        }
        public int SortRank
        {
            get
            {
                switch (Type)
                {
                    case EType.Project:
                    case EType.Folder:
                        return SORT_FOLDER;
                    case EType.StructuredDocument:
                        return SORT_STRUCTURED_DOCUMENT;
                    default:
                        return SORT_OTHER_FILE;
                }
            }
        }
        public IObservableReadOnlyCollection<ProjectItemVM> Items
        {
            get { return m_items; }
        }
        public bool IsExpanded
        {
            // An item with no children never reports itself as expanded, so no expander arrow is
            // shown. The stored flag survives for when children return.
            get { return Items.Count > 0 && m_isExpanded; }
            set
            {
                m_isExpanded = value;
                OnPropertyChanged(nameof(State));
                OnPropertyChanged();
            }
        }
        public bool IsSelected
        {
            get { return m_isSelected; }
            set
            {
                if (m_isSelected == value)
                {
                    return;
                }
                m_isSelected = value;
                OnIsSelectedChanged();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// True when excluded from listings
        /// </summary>
        public bool IsExcluded
        {
            get { return m_isExcluded; }
            private set
            {
                if (m_isExcluded == value)
                {
                    return;
                }
                // Values are captured around the assignment to feed OnIsExcludedChanged, which
                // refreshes the parent's filtered view.
                bool before = IsExcluded;
                m_isExcluded = value;
                bool after = IsExcluded;
                OnIsExcludedChanged(before, after);
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// True when cut and awaiting paste (displayed dimmed)
        /// </summary>
        public bool IsCut
        {
            get { return m_isCut; }
            internal set
            {
                if (m_isCut == value)
                {
                    return;
                }
                m_isCut = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// True when a current find match is found within the entire item or its children
        /// When True, item is expanded
        /// </summary>
        public bool IsFindMatch
        {
            get { return m_isFindMatch; }
            internal set
            {
                if (m_isFindMatch == value)
                {
                    return;
                }
                m_isFindMatch = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// True when a current find match is selected
        ///  - NOTE: If we only match these items, the tree is fully expanded by default
        /// </summary>
        public bool IsCurrentFindMatch
        {
            get { return m_isCurrentFindMatch; }
            internal set
            {
                if (m_isCurrentFindMatch == value)
                {
                    return;
                }
                m_isCurrentFindMatch = value;
                OnPropertyChanged();
            }
        }
        public ICommand CutItemCommand
        {
            get { return m_cutItemCommand; }
            private set
            {
                if (Equals(m_cutItemCommand, value))
                {
                    return;
                }
                m_cutItemCommand = value;
                OnPropertyChanged();
            }
        }
        public ICommand CopyItemCommand
        {
            get { return m_copyItemCommand; }
            private set
            {
                if (Equals(m_copyItemCommand, value))
                {
                    return;
                }
                m_copyItemCommand = value;
                OnPropertyChanged();
            }
        }
        public ICommand PasteItemCommand
        {
            get { return m_pasteItemCommand; }
            private set
            {
                if (Equals(m_pasteItemCommand, value))
                {
                    return;
                }
                m_pasteItemCommand = value;
                OnPropertyChanged();
            }
        }
        public EState State
        {
            get { return IsExpanded ? EState.Expanded : EState.Collapsed; }
        }
        public bool CanAddItems
        {
            get { return AddFolderCommand != null || CanAddStructuredDocument; }
        }
        public bool CanAddStructuredDocument
        {
            get { return AddStructuredDocumentCommand != null && Workspace.FeatureManager.IsStructuredDocumentEditingEnabled; }
        }
        public string IssueDescription
        {
            get { return IssueSeverityHelper.HighestSeverity(ModelItem.Issues)?.Description; }
        }
        public EIssueSeverity? HighestIssueSeverity
        {
            get { return IssueSeverityHelper.HighestSeverity(ModelItem.Issues.Select(i => i.Severity)); }
        }
        public bool HasIssues
        {
            get { return ModelItem.Issues.Any(); }
        }

        /// <summary>
        /// Gets the name of the workspace, such as folder, project, or file name
        /// </summary>
        string IErrorSource.WorkspaceName
        {
            get { return Name; }
        }

        /// <summary>
        /// Gets the full path of the item in the workspace
        /// </summary>
        /// <remarks>
        /// NOTE: It may seem weird this is always assumed to be relative to the project, but this is intentional. This is not
        ///       the workspace full path / filename
        /// </remarks>
        string IErrorSource.WorkspacePath
        {
            get { return ModelItem.ProjectRelativePath; }
        }

        #endregion Properties



        /////////////////////////////////////////////////////////////////////////////////
        #region Commands


        #region Overrides


        public ICommand AddFolderCommand
        {
            get { return m_addFolderCommand; }
            protected set
            {
                if (Equals(m_addFolderCommand, value))
                {
                    return;
                }
                m_addFolderCommand = value;
                OnPropertyChanged(nameof(CanAddItems));
                OnPropertyChanged();
            }
        }
        public ICommand AddStructuredDocumentCommand
        {
            get { return m_addStructuredDocumentCommand; }
            protected set
            {
                if (Equals(m_addStructuredDocumentCommand, value))
                {
                    return;
                }
                m_addStructuredDocumentCommand = value;
                OnPropertyChanged(nameof(CanAddStructuredDocument));
                OnPropertyChanged(nameof(CanAddItems));
                OnPropertyChanged();
            }
        }
        public IDelegateCommand OpenCommand
        {
            get { return m_openCommand; }
            protected set
            {
                if (Equals(m_openCommand, value))
                {
                    return;
                }
                m_openCommand = value;
                OnPropertyChanged();
            }
        }


        #endregion Overrides


        public ICommand StartRenameCommand { get; }
        public ICommand ItemRenamedCommand { get; }
        public ICommand ItemRenameCancelledCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand ShowInExplorerCommand { get; }
        public ICommand ShowEffectivePolicyCommand { get; }
        public ICommand ExcludeFromListingCommand { get; }
        public ICommand RestoreExcludedItemsCommand
        {
            get { return m_restoreExcludedItemsCommand; }
            protected set
            {
                if (Equals(m_restoreExcludedItemsCommand, value))
                {
                    return;
                }
                m_restoreExcludedItemsCommand = value;
                OnPropertyChanged();
            }
        }
        public ICommand ExportReqIfCommand
        {
            get { return m_exportReqIfCommand; }
            protected set
            {
                if (Equals(m_exportReqIfCommand, value))
                {
                    return;
                }
                m_exportReqIfCommand = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Command that duplicates the structured document under this project item.
        /// </summary>
        public ICommand DuplicateCommand
        {
            get { return m_duplicateCommand; }
            protected set
            {
                if (Equals(m_duplicateCommand, value))
                {
                    return;
                }
                m_duplicateCommand = value;
                OnPropertyChanged();
            }
        }
        private ICommand m_duplicateCommand;

        /// <summary>
        /// Command that saves this project item as a reusable project template.
        /// </summary>
        public ICommand SaveAsTemplateCommand
        {
            get { return m_saveAsTemplateCommand; }
            protected set
            {
                if (Equals(m_saveAsTemplateCommand, value))
                {
                    return;
                }
                m_saveAsTemplateCommand = value;
                OnPropertyChanged();
            }
        }
        private ICommand m_saveAsTemplateCommand;

        /// <summary>
        /// Indicates if the command is available
        /// </summary>
        public virtual bool CanExportReqIf
        {
            get { return false; }
        }


        public ICommand ExportAsExcelCommand
        {
            get { return m_exportAsExcelCommand; }
            protected set
            {
                if (Equals(m_exportAsExcelCommand, value))
                {
                    return;
                }
                m_exportAsExcelCommand = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Indicates if the command is available
        /// </summary>
        public virtual bool CanExportAsExcel
        {
            get { return false; }
        }

        public ICommand ProjectFitResultsCommand
        {
            get { return m_projectFitResultsCommand; }
            protected set
            {
                if (Equals(m_projectFitResultsCommand, value))
                {
                    return;
                }
                m_projectFitResultsCommand = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Indicates if the command is available
        /// </summary>
        public virtual bool CanProjectFitResults
        {
            get { return false; }
        }

        public ICommand RepairDocumentCommand
        {
            get { return m_repairDocumentCommand; }
            protected set
            {
                if (Equals(m_repairDocumentCommand, value))
                {
                    return;
                }
                m_repairDocumentCommand = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Indicates if the command is available
        /// </summary>
        public virtual bool CanRepairDocument
        {
            get { return false; }
        }

        #region Excluded items

        /// <summary>Number of projet items excluded from this container</summary>
        public int ExcludedItemCount
        {
            // The count is project-wide, taken from the project root's exclusion store, not
            // limited to this item's children.
            get { return ProjectExclusions.Count(ProjectRoot); }
        }

        /// <summary>True when there are project items excluded from this container</summary>
        public bool HasExcludedItems
        {
            get { return ExcludedItemCount > 0; }
        }

        /// <summary>Context menu header for the restore command</summary>
        public string RestoreExcludedItemsHeader
        {
            get
            {
                // For example, 3 excluded items gives "Restore Excluded Items (3)". With none, the
                // count suffix is omitted.
                return !HasExcludedItems ? "Restore Excluded Items" : $"Restore Excluded Items ({ExcludedItemCount})";
            }
        }

        #endregion Excluded items

        #region Git Integration

        public ICommand GitCommitCommand { get; }
        public ICommand GitUpdateCommand
        {
            get { return m_gitUpdateCommand; }
            protected set
            {
                if (Equals(m_gitUpdateCommand, value))
                {
                    return;
                }
                m_gitUpdateCommand = value;
                OnPropertyChanged();
            }
        }
        public ICommand GitLabelCommand { get; }
        public ICommand GitRecoverCommand { get; }

        /// <summary>
        /// Indicates whether this item is located within a Git repository
        /// (i.e. a .git folder can be found in the parent hierarchy)
        /// </summary>
        public bool IsInGitRepository
        {
            get
            {
                // The repository check runs once per item and is cached. Only
                // InvalidateGitRepositoryCache clears it, so a repository created or removed
                // elsewhere is not noticed until then.
                bool isInRepo = m_isInGitRepositoryCache ?? default(bool);
                if (!m_isInGitRepositoryCache.HasValue)
                {
                    isInRepo = m_gitService.IsRepository(FullPath);
                    m_isInGitRepositoryCache = isInRepo;
                    return isInRepo;
                }
                return isInRepo;
            }
        }

        /// <summary>
        /// True when this project item represents a project (<see cref="ProjectVM"/>).
        /// </summary>
        public bool IsProject
        {
            get { return Type == EType.Project; }
        }

        /// <summary>
        /// Creates a new Git repository rooted at this item's directory.
        /// </summary>
        public ICommand SetRepositoryHereCommand { get; }

        /// <summary>
        /// True when this project item represents a structured document.
        /// </summary>
        public bool IsDocument
        {
            get { return Type == EType.StructuredDocument; }
        }

        #endregion Git Integration

        #region Version Control (Engineer Ribbon)

        public bool IsVersionControlAvailable
        {
            get { return IsInGitRepository && IsDocument; }
        }

        public ICommand VcCommitFileCommand { get; }
        public ICommand VcCreateVersionCommand { get; }
        public ICommand VcShowDocumentHistoryCommand { get; }
        public ICommand VcShowFileHistoryCommand { get; }
        public ICommand VcCompareWithPreviousCommand { get; }
        public ICommand VcCompareWithSelectedCommand { get; }
        public ICommand VcMergeVersionCommand { get; }
        public ICommand VcRestoreVersionCommand { get; }
        public ICommand VcShowChangeLogCommand { get; }
        public ICommand VcTagAsBaselineCommand { get; }

        // --- Folder/Project version control ---
        public bool IsFolderVersionControlAvailable
        {
            get { return IsInGitRepository && (Type == EType.Folder || Type == EType.Project); }
        }

        public ICommand VcFolderCommitCommand { get; }
        public ICommand VcFolderShowHistoryCommand { get; }
        public ICommand VcFolderCompareWithPreviousCommand { get; }
        public ICommand VcFolderCompareWithSelectedCommand { get; }
        public ICommand VcFolderShowChangedFilesCommand { get; }
        public ICommand VcFolderRestoreVersionCommand { get; }
        public ICommand VcFolderTagAsBaselineCommand { get; }
        public ICommand VcFolderExportChangeLogCommand { get; }

        #endregion Version Control (Engineer Ribbon)

        #endregion Commands



        /////////////////////////////////////////////////////////////////////////////////
        #region Events Definitions


        /// <summary>Raised when the view model should provide the appropriate in-place edit box with edit focus</summary>
        /// <seealso cref="StartRename"/>
        public event RequestEditEventHandler RequestEdit;

        /// <summary>Raised when the view model wishes to display a notification message</summary>
        public event ShowNotificationEventHandler ShowNotificationMessage;


        #endregion Event Definitions



        /////////////////////////////////////////////////////////////////////////////////
        #region Methods



        /// <summary>
        /// Invoked when the GUI has loaded the view model. This ensures we are able to successfully focus our settings
        /// </summary>
        public void OnLoaded()
        {
            // Perform Rename on first load if required
            if (m_renameOnLoad)
            {
                // Selecting first brings the new item into view before the edit box is asked for
                // focus.
                IsSelected = true;
                OnStartRename();
            }
        }

        /// <summary>
        /// Determines what happens when an item is dragged over / in to this item
        /// </summary>
        /// <param name="dropInfo">Drop information</param>
        public virtual void DragOver(IDropInfo dropInfo)
        {
            dropInfo.Effects = DragDropEffects.None;
        }

        /// <summary>
        /// Determines what happens when an item is dropped in to this item
        /// </summary>
        /// <param name="dropInfo">Drop information</param>
        public virtual void Drop(IDropInfo dropInfo)
        { }


        /// <summary> Model item </summary>
        internal IProjectItem ModelItem { get; }
        internal ProjectItemContainerVM Container
        {
            get { return m_container; }
            set
            {
                if (Equals(m_container, value))
                {
                    return;
                }
                ProjectItemContainerVM before = Container;
                m_container = value;
                OnPropertyChanged(nameof(ExclusionKey));
                // PasteTarget falls back to Container for non-container items, so bindings are
                // told it may have changed.
                OnPropertyChanged(nameof(ProjectItemVM.PasteTarget));
                ProjectItemContainerVM after = Container;
                OnContainerChanged(before, after);
                OnPropertyChanged();
            }
        }
        /// <summary>Gets the full path of the item</summary>
        internal string FullPath
        {
            get { return ModelItem.FullPath; }
        }

        /// <summary>
        /// Recursively records the project-relative paths of every expanded folder so a reloaded
        /// project can restore the same expanded layout. Order matches the tree for stable diffs.
        /// </summary>
        internal void CollectExpandedRelativePaths(ICollection<string> paths)
        {
            // Excluded subtrees are neither recorded nor restored.
            if (IsExcluded)
            {
                return;
            }
            // The stored flag is used, not IsExpanded, so a folder expanded by the user but now
            // empty still has its state saved.
            if (m_isExpanded)
            {
                paths.Add(ModelItem.ProjectRelativePath);
            }
            foreach (ProjectItemVM item in m_items)
            {
                item.CollectExpandedRelativePaths(paths);
            }
        }

        /// <summary>
        /// Recursively expands every tree item whose project-relative path is listed in
        /// <paramref name="expanded"/>.
        /// </summary>
        internal void ApplyExpandedRelativePaths(ISet<string> expanded)
        {
            if (IsExcluded)
            {
                return;
            }
            // Items not in the set are collapsed, not left as they were. Excluded items and their
            // whole subtrees are skipped.
            IsExpanded = expanded.Contains(ModelItem.ProjectRelativePath);
            foreach (ProjectItemVM item in m_items)
            {
                item.ApplyExpandedRelativePaths(expanded);
            }
        }

        /// <summary>
        /// Propagates an update to the workspace features, recursively down the tree, if the given feature state has changed.
        /// </summary>
        /// <param name="featureId">Identifier for the feature which has been adjusted</param>
        internal void OnFeaturesUpdated(string featureId)
        {
            // Update resulting state
            if (featureId == "IsStructuredDocumentEditingEnabled")
            {
                OnPropertyChanged(nameof(CanAddStructuredDocument));
            }
            if (featureId == "IsReqIfInteropEnabled")
            {
                OnPropertyChanged(nameof(CanExportReqIf));
            }

            // Propagate Changed Event to Children
            foreach (ProjectItemVM item in Items)
            {
                item.OnFeaturesUpdated(featureId);
            }
        }
        /// <summary>Gets information for tracing purposes</summary>
        protected override string TraceInfo
        {
            get { return $"Name: {Name}, Model: {ModelItem.ProjectRelativePath}, " + base.TraceInfo; }
        }
        /// <summary>Gets the workspace view model</summary>
        protected WorkspaceVM Workspace { get; }
        /// <summary>Gets the undo/redo action manager</summary>
        protected IUndoRedoActionManager ActionManager { get; }

        public DelegateTrigger SetFocus { get; } = new DelegateTrigger();


        /// <summary>
        /// Overriden in derived classes to close any documents under this node. Returns False to cancel the operation.
        /// </summary>
        protected virtual bool TryCloseDocuments()
        {
            // Every child is asked even after one refuses, so as many documents as possible are
            // closed. The result is false if any child refused.
            bool success = true;
            foreach (ProjectItemVM item in Items)
            {
                if (!item.TryCloseDocuments())
                {
                    success = false;
                }
            }
            return success;
        }
        /// <summary>
        /// Overriden in derived classes to limit name change values
        /// </summary>
        /// <param name="name">Name to change</param>
        /// <returns>Name to use if different</returns>
        protected virtual string CoerceNameChange(string name)
        {
            return name;
        }



        #region IDisposable Support


        protected override void Dispose(bool disposing)
        {
            // Set first so that any scan result, save notification or timer tick that arrives
            // during or after disposal sees the flag and bails out.
            m_disposed = true;
            if (m_markerSavedDoc != null)
            {
                m_markerSavedDoc.Saved -= OnDocumentSaved;
                m_markerSavedDoc = null;
            }
            // Unsubscribed unconditionally. Removing a handler that was never added is harmless
            // for collection events.
            Workspace.DocumentPanes.CollectionChanged -= OnDocumentPanesChanged;
            if (m_liveEditPane != null)
            {
                m_liveEditPane.ContentEdited -= OnLiveEdit;
                m_liveEditPane = null;
            }
            m_liveScanTimer?.Stop();
            m_liveScanTimer = null;
            // Errors are unregistered before m_errors is cleared, so the collector does not keep
            // entries for a disposed item.
            UnregisterErrors();

            // Child items and error objects are disposed only on explicit disposal. Event
            // unhooking and collector unregistration above happen in both paths.
            if (disposing)
            {
                m_items.DisposeAll();
                m_items.Dispose();
                m_errors.DisposeAll();
                m_errors.Clear();
            }

            base.Dispose(disposing);
        }


        #endregion IDisposable Support



        #region Event Triggers


        private System.ComponentModel.ICollectionView ItemsView
        {
            get { return CollectionViewSource.GetDefaultView(Items); }
        }

        private void OnItemRenamed(Tuple<string, object> p)
        {
            // Clear any rename-on-load flag as the user has received edit focus directly
            bool renameOnLoad = m_renameOnLoad;
            // The flag is cleared before validation, so a rejected first name still ends
            // rename-on-load mode. Later renames then go through the undo manager.
            m_renameOnLoad = false;

            // Process user input
            if (p != null)
            {
                // A null Tuple item would throw here. Only the Tuple itself is null-checked.
                string name = p.Item1.Trim();
                if (name.Length <= 0)
                {
                    MessageBox.Show("Item names cannot be empty", "Name is empty", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                if (name == Name)
                {
                    // Trivial Rename
                    return;
                }
                // The coerced name is trimmed again and compared with the current name. A derived
                // class may map the input back to the current name or to null, and either case is
                // treated as no change.
                string coercedName = CoerceNameChange(name)?.Trim();
                if (coercedName == null || coercedName == Name)
                {
                    // Trivial rename
                    return;
                }

                // Check for Existing Item
                if (ModelItem.Container != null && HasItemWithName(ModelItem.Container, coercedName))
                {
                    MessageBox.Show("All item names within a container must be unique", "Name is not unique", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Perform Name Change
                if (renameOnLoad)
                {
                    // During the initial rename of a newly created item, the name is set directly
                    // without registering an undo action or checking scope departure. The creation
                    // itself is the undoable step.
                    Name = coercedName;
                    return;
                }
                try
                {
                    // The proposed path is project-relative with forward slashes. For example,
                    // container "Docs/Specs" and name "Plan" give "Docs/Specs/Plan". For the root
                    // it is just the name.
                    string proposedPath = ModelItem.Container == null
                        ? coercedName
                        : Path.Combine(ModelItem.Container.ContainerProjectRelativePath, coercedName).Replace('\\', '/');
                    // ScopeDeparture may ask the user to confirm. Declining leaves the name
                    // unchanged and registers no undo action.
                    if (!ScopeDeparture.ConfirmMove(this, proposedPath))
                    {
                        return;
                    }
                    ActionManager.RegisterAndDo(new RenameProjectItemAction(this, coercedName));
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error:\n" + ex.Message, "Error renaming item", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void OnItemRenameCancelled()
        {
            m_renameOnLoad = false;
        }
        private void OnStartRename()
        {
            StartRename();
        }
        private void OnShowInExplorer()
        {
            try
            {
                string path = FullPath;
                // Files open Explorer with the file selected, and folders open the folder itself.
                // A path that does not exist does nothing.
                if (File.Exists(path))
                {
                    Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
                }
                else if (Directory.Exists(path))
                {
                    Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
                }
            }
            catch
            {
                // ignore, it's a convenience, file may not exist yet
            }
        }

        /// <summary>Gets the folder path of the current project</summary>
        private string ProjectRoot => Workspace.CurrentProject?.ContainerFullPath;

        internal string ExclusionKey
        {
            get
            {
                // The project root has no container and gets an empty key, so it is never looked
                // up as an excluded entry.
                return Container == null ? string.Empty : ProjectExclusions.KeyFor(ProjectRoot, ModelItem.FullPath);
            }
        }

        private void OnExcludeFromListing()
        {
            // The flag is set on the view model before persisting, so the filter refresh already
            // sees it excluded.
            IsExcluded = true;
            ProjectExclusions.SetExcluded(ProjectRoot, ExclusionKey, excluded: true);
            Container?.RefreshItemsView();
        }

        internal void RefreshItemsView()
        {
            ItemsView.Refresh();
        }

        private void OnIsExcludedChanged(bool before, bool after)
        {
            Container?.RefreshItemsView();
        }

        /// <summary>
        /// Unhides this item and all descendants on the view model side only. Each level refreshes
        /// its own view after its children have been updated.
        /// </summary>
        internal void IncludeInListingRecursive()
        {
            IsExcluded = false;
            foreach (ProjectItemVM item in m_items)
            {
                item.IncludeInListingRecursive();
            }
            RefreshItemsView();
        }

        /// <summary>
        /// Opens a read-only dialog showing what the workspace governance policy applies at this item's
        /// scope (the whole project, or the selected folder / document node).
        /// </summary>
        private void OnShowEffectivePolicy()
        {
            string repoRoot = GovernanceGate.RepoRootProvider?.Invoke();
            if (repoRoot == null)
            {
                return;
            }
            IEffectivePolicyDialogService dialogService = ServiceProvider.GetGlobalService<IEffectivePolicyDialogService>();
            // A null relative path asks for the policy at project scope. Any other item passes its
            // project-relative path.
            dialogService.ShowEffectivePolicy(repoRoot, IsProject ? null : ModelItem.ProjectRelativePath);
        }

        /// <summary>The process-wide project item clipboard shared by the project tool's items.</summary>
        private static IProjectItemClipboard ItemClipboard
        {
            get { return ServiceProvider.GetGlobalService<IProjectItemClipboard>(); }
        }

        /// <summary>
        /// The container that a paste lands in: this item itself if it is a container (project or
        /// folder), otherwise its parent folder.
        /// </summary>
        private ProjectItemContainerVM PasteTarget
        {
            // Pasting onto a document lands in its parent folder. Pasting onto a folder or project
            // lands inside it.
            get { return this as ProjectItemContainerVM ?? Container; }
        }

        /// <summary>Only openable structured documents can be copied.</summary>
        private bool CanCopyItem()
        {
            return ModelItem is IFile file && file.FileType == IFile.EFileType.StructuredDocument && file.IsDocumentOpenable;
        }

        private void OnCutItem()
        {
            ItemClipboard.Set(this, isCut: true);
        }

        private void OnCopyItem()
        {
            ItemClipboard.Set(this, isCut: false);
        }

        private bool CanPasteItem()
        {
            ProjectItemVM item = ItemClipboard.Item;
            ProjectItemContainerVM target = PasteTarget;
            if (item == null || target == null)
            {
                return false;
            }
            if (ItemClipboard.IsCut)
            {
                // An item cannot be moved into itself, and the target must accept it
                return item.Container != null && item != target && target.AcceptsMove(item);
            }
            // Copy-paste is presently limited to structured documents
            return item.ModelItem is IFile file && file.FileType == IFile.EFileType.StructuredDocument && File.Exists(item.FullPath);
        }

        private void OnPasteItem()
        {
            // The check is repeated because the clipboard may have changed since the command's
            // CanExecute was last evaluated.
            if (!CanPasteItem())
            {
                return;
            }
            ProjectItemVM item = ItemClipboard.Item;
            ProjectItemContainerVM target = PasteTarget;
            if (ItemClipboard.IsCut)
            {
                target.MoveInto(item);
                // MoveInto may decline or fail without throwing. The clipboard is only updated
                // when the item really ended up in the target.
                if (item.Container == target)
                {
                    // Once moved, a file stays on the clipboard as a copy; other items are cleared
                    if (item.ModelItem is IFile)
                    {
                        ItemClipboard.MarkAsCopied();
                    }
                    else
                    {
                        ItemClipboard.Clear();
                    }
                }
                return;
            }
            if (MessageBox.Show("Incoming links from other documents will not be duplicated.\n\nPaste a copy of the document here?", "Paste Document", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            {
                return;
            }
            // The copy reads the document's file on disk; save any open document edits first so the copy is up to date
            if (!Workspace.TrySaveAllDocuments())
            {
                return;
            }
            target.CopyDocumentInto(item.FullPath, "Structured Document copy");
        }

        private void OnDelete()
        {
            // First Close Any Open Documents
            if (!TryCloseDocuments())
            {
                return;
            }

            // Delete Item
            try
            {
                ActionManager.RegisterAndDo(new DeleteProjectItemAction(this));
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error:\n" + ex.Message, "Error deleting item", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private void StartRename()
        {
            RequestEdit?.Invoke(this, new RequestEdit(RequestEditEvent.BeginEdit));
        }
        private void OnNameChanged()
        {
            // The model name is pushed down first, so the parent's sort refresh and the path
            // notifications that follow see the new name.
            ModelItem.Name = Name;
            // The parent view sorts by Name, so it must be refreshed to reposition this item.
            Container?.ItemsView.Refresh();
            OnPropertyChanged(nameof(IErrorSource.WorkspaceName));
            OnWorkspacePathUpdated();
        }

        /// <summary>Executed when the project item container is changed</summary>
        /// <param name="previousContainer">Previous container</param>
        /// <param name="newContainer">New container</param>
        private void OnContainerChanged(ProjectItemContainerVM previousContainer, ProjectItemContainerVM newContainer)
        {
            if (previousContainer != null)
            {
                // When this item is deleted then make the next or previous item (always leave one selection)
                if (IsSelected && newContainer == null)
                {
                    ICollectionView view = previousContainer.ItemsView;
                    // MoveCurrentTo is called again below because a failed MoveCurrentToNext
                    // leaves the current position past the end.
                    view.MoveCurrentTo(this);
                    if (view.MoveCurrentToNext())
                    {
                        ProjectItemVM item = view.CurrentItem as ProjectItemVM;
                        if (item != null)
                        {
                            item.IsSelected = true;
                        }
                    }
                    else
                    {
                        view.MoveCurrentTo(this);
                        if (view.MoveCurrentToPrevious())
                        {
                            ProjectItemVM item = view.CurrentItem as ProjectItemVM;
                            if (item != null)
                            {
                                item.IsSelected = true;
                            }
                        }
                        else
                        {
                            previousContainer.IsSelected = true;
                        }
                    }
                }

                // Remove
                ObservableList<ProjectItemVM> items = previousContainer.m_items;
                // The item is removed from the list only after the neighbour has been picked,
                // since the view can only locate this item while it is still in the list.
                items.Remove(this);

                // The previous container loses its expander arrow when its last child is removed;
                // reapply its preserved expanded state once the tree has no children
                if (items.Count <= 0)
                {
                    // IsExpanded reports false once there are no children, but m_isExpanded keeps
                    // the user's choice. Reassigning the stored value raises the State and
                    // IsExpanded notifications without losing that choice.
                    previousContainer.IsExpanded = previousContainer.m_isExpanded;
                }
            }

            if (newContainer != null)
            {
                // Add
                newContainer.m_items.Add(this);
                newContainer.BringIntoView();
                ModelItem.Container = (IProjectItemContainer)newContainer.ModelItem;
                // Errors are registered only when the item is first attached. A move between
                // containers keeps the existing registration, and detaching (container set to
                // null) unregisters them below. Calling RegisterErrors again here would
                // duplicate entries in the collector.
                if (previousContainer == null)
                {
                    RegisterErrors();
                }

                OnWorkspacePathUpdated();
                return;
            }
            ModelItem.Container = null;
            UnregisterErrors();
        }
        private void OnIsSelectedChanged()
        {
            if (IsSelected)
            {
                BringIntoView();
                // During rename-on-load, focus is not moved to the tree item, so the in-place edit
                // box keeps keyboard focus.
                if (!m_renameOnLoad)
                {
                    SetFocus.Activate();
                }
            }
        }
        /// <summary>Determines whether or not the given container has some child item with the given name</summary>
        /// <param name="container">Container to examine</param>
        /// <param name="name">Name to find</param>
        /// <returns>True if the container has an item with the given name</returns>
        private static bool HasItemWithName(IProjectItemContainer container, string name)
        {
            foreach (IProjectItem item in container.Items)
            {
                if (item.Name == name)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Processes the set of known model issues. These are dynamically refreshed, so calling this twice will result in dupes, avoid this
        /// </summary>
        private void ProcessModelIssues()
        {
            foreach (IIssueInfo issue in ModelItem.Issues)
            {
                ProjectItemErrorInfo error = new ProjectItemErrorInfo(issue.Severity, issue.Description, this, MakeIssueAction(issue), issue.DetailedInfo);
                m_errors.Add(error);
            }
        }

        /// <summary>
        /// Builds the action shown when a project error for a model issue is selected.
        /// Load errors (kind "file-load-error") and duplicate document ids open the structured-document
        /// repair tool on the file rather than just selecting it.
        /// </summary>
        private System.Action MakeIssueAction(IIssueInfo issue)
        {
            switch (issue.Kind)
            {
                // Duplicate ids and load failures both select the item and then open the repair
                // tool. Other kinds only select.
                case "duplicate-document-id":
                    // First action: open the repair tool on the offending file
                    return () =>
                    {
                        Select();
                        OpenRepairTool();
                    };
                case "file-load-error":
                    // First action: open the repair tool on the broken file
                    return () =>
                    {
                        Select();
                        OpenRepairTool();
                    };
                default:
                    // First action: select the item in its tree
                    return () => Select();
            }
        }

        /// <summary>Opens the structured-document repair tool on this item's file, reloading the
        /// project if any repairs were applied.</summary>
        protected void OpenRepairTool()
        {
            IStrDocRepairDialogCreator dialogCreator = ServiceProvider.GetGlobalService<IStrDocRepairDialogCreator>();
            // The project is reloaded only when the dialog reports that repairs were applied,
            // since the on-disk content then differs from the loaded model.
            if (dialogCreator.ShowRepair(Name, FullPath, ProjectRoot))
            {
                Workspace.ReloadCurrentProject();
            }
        }

        /// <summary>Scans this structured document's content for markers on a background thread and
        /// adds the suite-wide error finder entries; re-runs after the document is saved or reloads.</summary>
        private void ScheduleContentMarkerScan()
        {
            if (!(ModelItem is IFile file) || file.FileType != IFile.EFileType.StructuredDocument)
            {
                return;
            }
            string path = FullPath;
            // Captured while still on the calling thread. Dispatcher.CurrentDispatcher inside the
            // Task.Run lambda would return a worker-thread dispatcher with no message loop, and
            // the results would never be applied.
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            // The scan reads the file on a worker thread so large documents do not block the UI.
            // Results are handed back through the dispatcher captured above, because m_errors
            // and the error collector are only touched on that thread. A failed scan or one with
            // no hits posts nothing, so earlier marker entries stay as they were.
            Task.Run(() =>
            {
                IReadOnlyList<DocumentMarkerScanner.MarkerIssue> hits;
                try
                {
                    hits = DocumentMarkerScanner.ScanStrDoc(path);
                }
                catch
                {
                    return;
                }
                if (hits.Count == 0)
                {
                    return;
                }
                dispatcher.BeginInvoke(new Action(() => AddMarkerErrors(hits)));
            });
        }

        /// <summary>Adds scan results as local and mirrored load-issue error entries</summary>
        private void AddMarkerErrors(IReadOnlyList<DocumentMarkerScanner.MarkerIssue> hits)
        {
            // A background scan can finish after the item has been disposed. Without this guard
            // its results would be added to a dead item and left behind in the global error
            // collector.
            if (m_disposed)
            {
                return;
            }
            IErrorCollector collector = ServiceProvider.GetGlobalService<IErrorCollector>();
            foreach (DocumentMarkerScanner.MarkerIssue hit in hits)
            {
                // Selecting a marker error only selects the item. Model issues can also open the
                // repair tool.
                ProjectItemErrorInfo error = new ProjectItemErrorInfo(hit.Severity, hit.Description, this, Select);
                m_errors.Add(error);
                m_markerErrors.Add(error);
                collector.AddError(error);
            }
        }

        /// <summary>Re-scans open structured documents when one is saved, so saved edits
        /// that introduce or resolve conflicts show up without reloading</summary>
        private void SubscribeMarkerRescan()
        {
            if (!(ModelItem is IFile file) || file.FileType != IFile.EFileType.StructuredDocument)
            {
                return;
            }
            // If the document is not available when this item is constructed, no save subscription
            // is made, and saves will not trigger rescans for this item.
            IDocument document = file.Document;
            if (document == null)
            {
                return;
            }
            document.Saved += OnDocumentSaved;
            m_markerSavedDoc = document;
        }

        private void OnDocumentSaved()
        {
            if (m_disposed)
            {
                return;
            }
            Dispatcher dispatcher = System.Windows.Application.Current?.Dispatcher;
            // Saved may be raised off the UI thread, so the rescan is marshalled onto the
            // application dispatcher. With no application dispatcher it runs inline.
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(new Action(RescanContentMarkers));
            }
            else
            {
                RescanContentMarkers();
            }
        }

        /// <summary>Removes the previously added marker error entries from both collectors</summary>
        private void ClearMarkerErrors()
        {
            // Only markers added by scans are removed. Model issue errors in m_errors are left in
            // place.
            if (m_markerErrors.Count == 0)
            {
                return;
            }
            IErrorCollector collector = ServiceProvider.GetGlobalService<IErrorCollector>();
            foreach (ProjectItemErrorInfo error in m_markerErrors)
            {
                m_errors.Remove(error);
                collector.RemoveError(error);
            }
            m_markerErrors.Clear();
        }

        private void RescanContentMarkers()
        {
            if (m_disposed)
            {
                return;
            }
            ClearMarkerErrors();
            ScheduleContentMarkerScan();
        }

        /// <summary>Watches document panes opening or closing, so edits made in an open
        /// editor of this item's document are re-scanned live</summary>
        private void OnDocumentPanesChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            RefreshLiveEditSubscription();
        }

        /// <summary>Subscribes to live edits of this item's open structured-document pane</summary>
        private void RefreshLiveEditSubscription()
        {
            if (m_disposed)
            {
                return;
            }
            if (!(ModelItem is IFile file) || file.FileType != IFile.EFileType.StructuredDocument)
            {
                return;
            }
            // Pane lookup is by document instance. If no pane is open for this document, pane is
            // null and any previous subscription is dropped.
            DocumentPaneVM pane = Workspace.DocumentPanes.FirstOrDefault(p => p.Document == file.Document);
            // Pane collection changes that do not affect this document's pane are ignored, so no
            // needless rescans run.
            if (ReferenceEquals(pane, m_liveEditPane))
            {
                return;
            }
            if (m_liveEditPane != null)
            {
                m_liveEditPane.ContentEdited -= OnLiveEdit;
                m_liveEditPane = null;
                m_liveScanTimer?.Stop();
                // Restore the saved-content markers once the pane closes without an intervening save
                RescanContentMarkers();
            }
            if (pane != null)
            {
                m_liveEditPane = pane;
                pane.ContentEdited += OnLiveEdit;
            }
        }

        /// <summary>Debounces edit-driven re-scans while typing</summary>
        private void OnLiveEdit()
        {
            if (m_disposed)
            {
                return;
            }
            if (m_liveScanTimer == null)
            {
                m_liveScanTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
                // Each edit restarts the 700 ms timer, so a live rescan runs only after 700 ms
                // without further edits. For example, edits at 0, 300 and 900 ms trigger one scan
                // at 1600 ms.
                m_liveScanTimer.Tick += (_, _) =>
                {
                    // The timer is stopped inside Tick so it fires once per burst of edits, not
                    // every 700 ms.
                    m_liveScanTimer.Stop();
                    RescanContentMarkersLive();
                };
            }
            m_liveScanTimer.Stop();
            m_liveScanTimer.Start();
        }

        /// <summary>Re-scans the open document's in-memory content and refreshes the content markers</summary>
        private void RescanContentMarkersLive()
        {
            if (m_disposed)
            {
                return;
            }
            if (!(ModelItem is IFile file) || !(file.Document is IStructuredDocument document))
            {
                return;
            }
            // Old markers are cleared before scanning. If the scan throws, the item shows no
            // content markers until the next edit or save.
            ClearMarkerErrors();
            IReadOnlyList<DocumentMarkerScanner.MarkerIssue> hits;
            try
            {
                // This scans the in-memory document, so unsaved edits are reflected. It runs
                // synchronously on the UI thread.
                hits = DocumentMarkerScanner.Scan(document);
            }
            catch
            {
                // Scan failures are non-fatal; skip this pass
                return;
            }
            AddMarkerErrors(hits);
        }

        /// <summary>Adds errors to the error collector</summary>
        private void RegisterErrors()
        {
            IErrorCollector collector = ServiceProvider.GetGlobalService<IErrorCollector>();
            foreach (IErrorInfo error in m_errors)
            {
                collector.AddError(error);
            }
        }
        /// <summary>Removes errors from the error collector</summary>
        private void UnregisterErrors()
        {
            IErrorCollector collector = ServiceProvider.GetGlobalService<IErrorCollector>();
            foreach (IErrorInfo error in m_errors)
            {
                collector.RemoveError(error);
            }
        }

        /// <summary>Selects and brings the item into view, also expanding all parents</summary>
        private void Select()
        {
            BringIntoView();
            IsSelected = true;
        }
        /// <summary>Expands all parents and then the self</summary>
        private void BringIntoView()
        {
            // Each ancestor is expanded up to the root, and the project tool pane is then shown
            // and activated so the item is visible.
            IsExpanded = true;
            if (Container != null)
            {
                Container.BringIntoView();
                return;
            }
            // Root item
            Workspace.ProjectTool.IsVisible = true;
            Workspace.ProjectTool.IsActive = true;
        }
        /// <summary>Invoked when the path to the model item may have changed due to tree updates or other external influences</summary>
        private void OnWorkspacePathUpdated()
        {
            // Descendants' project-relative paths include this item's name, so every child is
            // notified recursively after a rename or move.
            OnPropertyChanged(nameof(IErrorSource.WorkspacePath));

            // Propagate Event To Child Nodes
            foreach (ProjectItemVM item in Items)
            {
                item.OnWorkspacePathUpdated();
            }
        }


        #region Git Command Implementations

        private string GetRepoPath()
        {
            return m_gitService.DiscoverRepositoryRoot(FullPath);
        }

        private void OnGitCommit()
        {
            try
            {
                string repoPath = GetRepoPath();
                if (repoPath == null)
                {
                    MessageBox.Show("This item is not inside a Git repository.",
                        "Version Control", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                IGitDialogService dialogService = ServiceProvider.GetGlobalService<IGitDialogService>();
                string message = dialogService.ShowCommitDialog();
                if (message == null)
                {
                    return;
                }

                // Resolve the specific file to commit, if this is a file item
                string file = Type == EType.StructuredDocument ? FullPath : null;
                m_gitService.Commit(repoPath, message, file);
                Workspace.RefreshVersioningState();
                MessageBox.Show("Changes committed successfully.",
                    "Save Version", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Git Commit Error:\n" + ex.Message,
                    "Version Control", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        protected void OnGitUpdate()
        {
            try
            {
                string repoPath = GetRepoPath();
                if (repoPath == null)
                {
                    MessageBox.Show("This item is not inside a Git repository.",
                        "Version Control", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                m_gitService.Pull(repoPath);
                MessageBox.Show("Repository updated successfully.",
                    "Git Update", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Git Update Error:\n" + ex.Message,
                    "Version Control", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnGitLabel()
        {
            try
            {
                string repoPath = GetRepoPath();
                if (repoPath == null)
                {
                    MessageBox.Show("This item is not inside a Git repository.",
                        "Version Control", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                IGitDialogService dialogService = ServiceProvider.GetGlobalService<IGitDialogService>();
                string label = dialogService.ShowLabelDialog();
                if (label == null)
                {
                    return;
                }

                m_gitService.CreateLabel(repoPath, label);
                MessageBox.Show($"Label '{label}' created successfully.",
                    "Baseline", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Git Label Error:\n" + ex.Message,
                    "Version Control", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnGitRecover()
        {
            try
            {
                string repoPath = GetRepoPath();
                if (repoPath == null)
                {
                    MessageBox.Show("This item is not inside a Git repository.",
                        "Version Control", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                IReadOnlyList<string> labels = m_gitService.GetLabels(repoPath);
                // Without any labels there is nothing to restore to, so the picker is not shown.
                if (labels.Count == 0)
                {
                    MessageBox.Show("No labels found in the repository.",
                        "Restore", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                IGitDialogService dialogService = ServiceProvider.GetGlobalService<IGitDialogService>();
                string selectedLabel = dialogService.ShowRecoverDialog(labels);
                if (selectedLabel == null)
                {
                    return;
                }

                // Resolve the specific file to recover, if this is a file item
                string file = Type == EType.StructuredDocument ? FullPath : null;
                m_gitService.RecoverToLabel(repoPath, selectedLabel, file);
                MessageBox.Show($"Recovered to label '{selectedLabel}' successfully.",
                    "Restore", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Git Recover Error:\n" + ex.Message,
                    "Version Control", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static void ShowNotImplemented(string featureName)
        {
            MessageBox.Show($"'{featureName}' is not implemented yet.",
                featureName, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        #endregion Git Command Implementations
        #region Version Control Command Implementations

        private void OnVcShowChangeLog()
        {
            try
            {
                // Use the file name only; the change log matcher filters on it case-insensitively
                string fileName = Path.GetFileName(FullPath);
                Workspace.VersionsTool.ShowActivityLog(fileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to show change log:\n" + ex.Message,
                    "Change Log Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private void OnVcCreateVersion()
        {
            try
            {
                string repoPath = GetRepoPath();
                if (repoPath == null)
                {
                    MessageBox.Show("This item is not inside a Git repository.",
                        "Create Version", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                IGitDialogService dialogService = ServiceProvider.GetGlobalService<IGitDialogService>();
                AnnotatedTagInput? input = dialogService.ShowAnnotatedTagDialog("Create Version");
                if (input == null)
                {
                    return;
                }

                m_gitService.CreateAnnotatedLabel(repoPath, input.Value.Name, input.Value.Message);
                MessageBox.Show($"Version '{input.Value.Name}' created successfully.",
                    "Create Version", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Create Version Error:\n" + ex.Message,
                    "Create Version", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private void OnVcCommitFile()
        {
            try
            {
                string repoPath = GetRepoPath();
                if (repoPath == null)
                {
                    MessageBox.Show("This item is not inside a Git repository.",
                        "Commit File Changes", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                IGitDialogService dialogService = ServiceProvider.GetGlobalService<IGitDialogService>();
                string message = dialogService.ShowCommitDialog();
                if (message == null)
                {
                    return;
                }

                m_gitService.Commit(repoPath, message, FullPath);
                Workspace.RefreshVersioningState();
                MessageBox.Show("File changes committed successfully.",
                    "Commit File Changes", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Commit File Changes Error:\n" + ex.Message,
                    "Commit File Changes", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private void OnVcFolderCommit()
        {
            try
            {
                string repoPath = GetRepoPath();
                if (repoPath == null)
                {
                    MessageBox.Show("This item is not inside a Git repository.",
                        "Commit Folder Changes", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                IGitDialogService dialogService = ServiceProvider.GetGlobalService<IGitDialogService>();
                string message = dialogService.ShowCommitDialog();
                if (message == null)
                {
                    return;
                }

                // Passing the folder path limits the commit (staging included) to files under this folder
                m_gitService.Commit(repoPath, message, FullPath);
                Workspace.RefreshVersioningState();
                MessageBox.Show("Folder changes committed successfully.",
                    "Commit Folder Changes", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Commit Folder Changes Error:\n" + ex.Message,
                    "Commit Folder Changes", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnVcFolderTagAsBaseline()
        {
            try
            {
                if (GetRepoPath() == null)
                {
                    MessageBox.Show("This folder is not in a project that is keeping records, so it cannot be baselined.",
                        "Create Baseline", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Open Versions, then raise the Baselines tab and create one for this folder
                Workspace.VersionsTool.ShowBaselines();
                // The Baselines tab is shown first so the new baseline appears in view when it is
                // created.
                Workspace.VersionsTool.Baselines.CreateBaseline(FullPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Create Baseline Error:\n" + ex.Message,
                    "Create Baseline", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnVcShowFileHistory()
        {
            Workspace.VersionsTool.ShowFileHistory(FullPath, isFolder: false);
        }

        private void OnVcShowVersionHistory()
        {
            // The history tab is shown before refreshing so the refresh updates the visible list.
            Workspace.VersionsTool.ShowHistory();
            Workspace.VersionsTool.History.Refresh();
        }

        private void OnVcShowChangedFiles()
        {
            Workspace.VersionsTool.ShowChanges();
            Workspace.VersionsTool.Changes.Refresh();
        }

        private void OnVcFolderExportChangeLog()
        {
            try
            {
                string repoPath = GetRepoPath();
                if (repoPath == null)
                {
                    MessageBox.Show("This folder is not inside a Git repository.",
                        "Export Change Log", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Repository-relative path of this folder, in the forward-slash form Git uses
                string relativePath = Path.GetRelativePath(repoPath, FullPath).Replace('\\', '/');

                // At most 1000 commits are exported. Older history is left out of the CSV.
                IReadOnlyList<CommitInfo> commits = m_historyService.GetDirectoryHistory(repoPath, relativePath, 1000);
                if (commits.Count == 0)
                {
                    MessageBox.Show("No version history was found for this folder.",
                        "Export Change Log", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                string[] headers = { "Date", "Version", "Author", "Message" };
                // Dates use a sortable 24-hour format, for example "2024-03-05 14:07:09",
                // formatted in the current culture's calendar.
                IEnumerable<IReadOnlyList<string>> rows = commits.Select(c => (IReadOnlyList<string>)new[] { c.Date.ToString("yyyy-MM-dd HH:mm:ss"), c.ShortSha, c.Author, c.Message });
                // The suggested file name is derived from the item name. For example, a folder
                // named "Specs" gives "Specs-change-log.csv".
                CsvExport.Save($"{Name}-change-log.csv", headers, rows);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to export change log:\n" + ex.Message,
                    "Export Change Log", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Compares this document's working copy with its most recently committed version. The
        /// previous version is read from the repository; no prior version simply means there is
        /// nothing to compare against.
        /// </summary>
        private void OnVcCompareWithPrevious()
        {
            try
            {
                string repoPath = GetRepoPath();
                if (repoPath == null)
                {
                    MessageBox.Show("This item is not inside a Git repository.",
                        "Compare With Previous Version", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                IFileHistoryService historyService = new GitHistoryService();
                // Limit 1 fetches only the most recent commit touching the file. That commit is
                // compared against the working copy, so if the file is unchanged since then the
                // two sides are equal.
                IReadOnlyList<FileVersionInfo> versions = historyService.GetFileHistory(repoPath, FullPath, maxCount: 1);
                if (versions.Count == 0)
                {
                    MessageBox.Show("No previously committed version of this document was found.",
                        "Compare With Previous Version", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                FileVersionInfo previous = versions[0];
                string previousText = historyService.GetFileContent(repoPath, FullPath, previous.CommitSha);
                // A deleted working file gives null here. The structured document compare receives
                // an empty string instead, while the plain diff receives the null as is.
                string currentText = File.Exists(FullPath) ? File.ReadAllText(FullPath) : null;
                string documentName = Path.GetFileName(FullPath);
                // Structured documents are detected by extension alone, case-insensitively, so
                // ".STRDOC" also uses the structured compare.
                bool isStrDoc = FullPath.EndsWith(".strdoc", StringComparison.OrdinalIgnoreCase);

                // For example, commit "a1b2c3d" on 5 March gives "Previous: a1b2c3d (2024-03-05)".
                string versionLabel = $"Previous: {previous.ShortSha} ({previous.Date:yyyy-MM-dd})";

                if (isStrDoc)
                {
                    IStrDocCompareDialogService strDocService = ServiceProvider.GetGlobalService<IStrDocCompareDialogService>();
                    strDocService.ShowCompare(previousText ?? string.Empty, versionLabel, null, currentText ?? string.Empty, "Working copy", FullPath);
                }
                else
                {
                    IFileDiffDialogService diffService = ServiceProvider.GetGlobalService<IFileDiffDialogService>();
                    diffService.ShowFileDiff(versionLabel, previousText, "Working copy", currentText, documentName, isStrDoc);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to compare:\n" + ex.Message,
                    "Compare With Previous Version", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Merges a chosen version into the working copy of this (structured) document by opening
        /// the Structured Document merge comparison with the selected version as the incoming side.
        /// </summary>
        private void OnVcMergeVersion()
        {
            try
            {
                if (!FullPath.EndsWith(".strdoc", StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show("Merging is available for structured documents (.strdoc).",
                        "Merge Version", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // A missing working file ends the merge silently, before the picker is shown.
                if (!File.Exists(FullPath))
                {
                    return;
                }

                OpenFileDialog picker = new OpenFileDialog
                {
                    Title = "Select the version to merge in (theirs)",
                    Filter = "Structured documents (*.strdoc)|*.strdoc|All files (*.*)|*.*"
                };
                if (picker.ShowDialog() != true)
                {
                    return;
                }

                string currentText = File.ReadAllText(FullPath);
                string incomingText = File.ReadAllText(picker.FileName);

                IStrDocCompareDialogService strDocService = ServiceProvider.GetGlobalService<IStrDocCompareDialogService>();
                // The working copy is the first side and is tied to FullPath. The picked file is
                // the incoming side, labelled with its file name.
                strDocService.ShowCompare(currentText, "Working copy", FullPath, incomingText, Path.GetFileName(picker.FileName), picker.FileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Merge failed:\n" + ex.Message,
                    "Merge Version", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnVcFolderShowHistory()
        {
            Workspace.VersionsTool.ShowFileHistory(FullPath, isFolder: true);
        }

        // --- Git repo initialization ---

        private void OnSetRepositoryHere()
        {
            try
            {
                string path = FullPath;
                // For a file item, the repository is created in the file's folder.
                if (File.Exists(path))
                {
                    path = Path.GetDirectoryName(path)
                        ?? throw new InvalidOperationException("Cannot determine parent directory.");
                }

                // The check covers both "this folder is a repository" and "inside one", and any
                // existing repository blocks creation, so repositories are never nested from here.
                if (m_gitService.IsRepository(path))
                {
                    MessageBox.Show("This location is already inside a Git repository.",
                        "Set Repository Here", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                MessageBoxResult confirm = MessageBox.Show(
                    $"Create a new Git repository at:\n\n{path}\n\nThis will create a .gitignore file and make an initial commit.",
                    "Set Repository Here", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (confirm != MessageBoxResult.Yes)
                {
                    return;
                }

                m_gitService.InitRepository(path);
                // After initialising, this node and its subtree re-evaluate repository membership.
                // Other branches of the tree keep their cached values.
                InvalidateGitRepositoryCache();
                MessageBox.Show("Git repository initialized successfully.",
                    "Set Repository Here", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Set Repository Here Error:\n" + ex.Message,
                    "Set Repository Here", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Invalidates the Git repository cache of this node and all child nodes,
        /// causing properties like <see cref="IsInGitRepository"/> to be re-evaluated.
        /// </summary>
        private void InvalidateGitRepositoryCache()
        {
            m_isInGitRepositoryCache = null;
            OnPropertyChanged(nameof(IsInGitRepository));
            // Both availability flags depend on IsInGitRepository and must be re-raised with it.
            OnPropertyChanged(nameof(IsVersionControlAvailable));
            OnPropertyChanged(nameof(IsFolderVersionControlAvailable));

            foreach (ProjectItemVM item in Items)
            {
                item.InvalidateGitRepositoryCache();
            }
        }

        #endregion Version Control Command Implementations
        #endregion Event Triggers
        /// <summary>Describes the expanded state of a project item</summary>
        public enum EState
        { Expanded, Collapsed }
        /// <summary>Describes the item type of a project item</summary>
        public enum EType
        { Project, Folder, StructuredDocument, Unknown }

        #endregion Methods
    }
}
