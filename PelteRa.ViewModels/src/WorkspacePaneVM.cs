/*
 * Shared base for workspace panes. Each pane owns its own undo/redo manager and exposes icon,
 * selection and activation state, which raise change notifications only on real changes. The
 * constructor subscribes to the manager's state-change event and forwards it to the overridable
 * OnUndoRedoUpdated hook. Dispose removes that subscription before disposing the manager. A change
 * in activation first runs OnIsActiveChanged, then notifies listeners.
 */
using System;
using System.Windows.Media;
using Utilities.DotNet.Observables;
using Utilities.DotNet.UndoRedo;

namespace PelteRa.ViewModels
{
    public abstract class WorkspacePaneVM : ObservableDisposableObject
    {
        private ImageSource? m_iconSource;
        private bool m_isSelected;
        private bool m_isActive;

        private protected WorkspacePaneVM(WorkspaceVM workspace)
        {
            Workspace = workspace;
            // ActionManager is set by its initializer before this body runs, so the subscription
            // is made on an existing manager.
            ActionManager.UndoRedoStateChanged += OnUndoRedoUpdated;
        }

        public abstract string Title { get; }

        public abstract string ContentId { get; }

        public ImageSource? IconSource
        {
            get => m_iconSource;
            protected set
            {
                if (Equals(m_iconSource, value)) return;
                m_iconSource = value;
                OnPropertyChanged(nameof(IconSource));
            }
        }

        public bool IsSelected
        {
            get => m_isSelected;
            set
            {
                if (m_isSelected == value) return;
                m_isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        public bool IsActive
        {
            get => m_isActive;
            set
            {
                if (m_isActive == value) return;
                m_isActive = value;
                // The hook runs before the notification, so overrides see the new value and their
                // effects are in place when listeners hear of the change.
                OnIsActiveChanged();
                OnPropertyChanged(nameof(IsActive));
            }
        }

        public WorkspaceVM Workspace { get; }

        protected override string TraceInfo => "Title: " + Title + ", " + base.TraceInfo;

        public IUndoRedoActionManager ActionManager { get; } = new UndoRedoActionManager(uint.MaxValue);

        private protected virtual void OnIsActiveChanged()
        {
        }

        private protected virtual void OnUndoRedoUpdated()
        {
        }

        protected override void Dispose(bool disposing)
        {
            // The event is unsubscribed on every Dispose call, but the manager itself is disposed
            // only when disposing is true.
            ActionManager.UndoRedoStateChanged -= OnUndoRedoUpdated;
            if (disposing)
            {
                ((IDisposable)ActionManager).Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Drops the event's manager argument and calls the parameterless virtual hook.
        /// </summary>
        private void OnUndoRedoUpdated(IUndoRedoActionManager manager)
        {
            OnUndoRedoUpdated();
        }
    }
}
