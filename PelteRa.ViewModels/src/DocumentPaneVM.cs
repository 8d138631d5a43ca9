/*
 * Presents one open document as a workspace pane. Its name, path, tooltip and title come from the
 * document's file, and unsaved edits are tracked against the pane's undo history. The constructor
 * subscribes to the file's property changes, and Dispose removes that subscription and discards
 * the document if edits were pending. Derived panes do the saving and activation, then call OnSave
 * so the saved undo position and the workspace are updated. Each undo or redo change refreshes
 * HasUnsavedChanges and Title and then raises ContentEdited.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using PelteRa.Models.Common.Documents;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Issues;
using PelteRa.ViewModels.Common.EditionContexts;
using PelteRa.ViewModels.Services.Errors;
using Utilities.DotNet.UndoRedo;
using Utilities.DotNet.WPF.Commands;

namespace PelteRa.ViewModels
{
    public abstract class DocumentPaneVM : WorkspacePaneVM, IEditionContext, IDisposable, INotifyPropertyChanged, IContextLocaterVM, IErrorSource
    {
        /// <summary>
        /// The undo action that was on top of the history at the last OnSave; it is null until the
        /// first save.
        /// </summary>
        private IUndoRedoAction? m_actionAtSave;

        private protected DocumentPaneVM(IDocument document, WorkspaceVM workspace) : base(workspace)
        {
            Document = document;
            Document.File.PropertyChanged += OnModelDocumentFilePropertyChangedEvent;
            CloseCommand = new DelegateCommand(OnCloseCommand);
        }

        internal event Action? ContentEdited;

        public abstract EIssueSeverity? HighestIssueSeverity { get; }

        public abstract bool BringIntoView(PathIdTraverser traverser);

        public abstract void OnActivate();

        internal abstract void Save();

        internal abstract Task SaveAsync();

        public string ToolTip => DocumentRelativePath;

        public IDocument Document { get; }

        public string DocumentName => Document.File.Name;

        public string DocumentRelativePath => Document.File.ProjectRelativePath;

        /// <summary>
        /// This compares references, not values. Saving at action A and then doing B reads as
        /// unsaved, while undoing B back to A reads as saved again. Before any save, the pane
        /// counts as saved only while UndoAction is null.
        /// </summary>
        public bool HasUnsavedChanges => !ReferenceEquals(m_actionAtSave, ActionManager.UndoAction);

        public override string Title
        {
            get
            {
                string title = DocumentName;
                if (HasUnsavedChanges)
                {
                    title += " *";
                }
                return title;
            }
        }

        public virtual bool ShowTextEditingToolbar => false;

        DocumentPaneVM IEditionContext.DocumentPane => this;

        public virtual bool IsEditingEnabled => true;

        string IErrorSource.WorkspaceName => DocumentName;

        string IErrorSource.WorkspacePath => DocumentRelativePath;

        public ICommand CloseCommand { get; }

        protected override string TraceInfo => "File: " + Document.File.ProjectRelativePath + ", " + base.TraceInfo;

        public IErrorCollector ErrorCollector { get; } =
            Utilities.DotNet.Services.ServiceProvider.GetGlobalService<IErrorCollector>();

        private protected override void OnIsActiveChanged()
        {
            // Only becoming active runs the hook; deactivation does nothing here.
            if (IsActive)
            {
                OnActivate();
            }
        }

        private protected override void OnUndoRedoUpdated()
        {
            OnPropertyChanged(nameof(HasUnsavedChanges));
            OnPropertyChanged(nameof(Title));
            ContentEdited?.Invoke();
        }

        private protected void OnSave()
        {
            // The position is recorded before the notifications, so listeners that query
            // HasUnsavedChanges and Title see false and the plain name.
            m_actionAtSave = ActionManager.UndoAction;
            OnPropertyChanged(nameof(HasUnsavedChanges));
            OnPropertyChanged(nameof(Title));
            Workspace.NotifyDocumentSaved(this);
        }

        protected override void Dispose(bool disposing)
        {
            // The state is read before base.Dispose, which disposes the ActionManager when
            // disposing is true, so the check runs on a manager that is not yet disposed.
            bool hadUnsavedChanges = HasUnsavedChanges;
            base.Dispose(disposing);
            if (Document != null)
            {
                Document.File.PropertyChanged -= OnModelDocumentFilePropertyChangedEvent;
                // Pending edits are dropped from the document rather than kept once the pane goes
                // away.
                if (hadUnsavedChanges)
                {
                    Document.Discard();
                }
            }
        }

        private void OnCloseCommand()
        {
            Workspace.TryCloseDocumentPane(this);
        }

        private void OnModelDocumentFilePropertyChangedEvent(object? sender, PropertyChangedEventArgs e)
        {
            // Only a path change refreshes the name-derived properties; other file property
            // changes are ignored.
            if (e.PropertyName == "FullPath")
            {
                OnPropertyChanged(nameof(DocumentName));
                OnPropertyChanged(nameof(DocumentRelativePath));
                OnPropertyChanged(nameof(Title));
                OnPropertyChanged(nameof(ToolTip));
                OnPropertyChanged(nameof(IErrorSource.WorkspaceName));
                OnPropertyChanged(nameof(IErrorSource.WorkspacePath));
            }
        }
    }
}
