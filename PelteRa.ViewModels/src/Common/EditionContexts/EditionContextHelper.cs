/*
 * Defines the base classes for edition contexts nested under a parent container, plus helpers that
 * reduce several contexts to one highest issue severity. A nested context reads its document pane,
 * action manager and editing flag through its parent, so setting the parent re-raises change
 * notifications for all of them and then calls the OnParentEditionContextUpdated hook. The
 * error-manager layer owns a DocumentErrorManager whose change callback raises ErrorsChanged and
 * the severity notifications, and it hands that manager the current pane after each parent change.
 * The validation layer exposes the same manager through INotifyDataErrorInfo and adds HasErrors
 * notifications.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using PelteRa.Models.Issues;

namespace PelteRa.ViewModels.Common.EditionContexts
{
    internal static class EditionContextHelper
    {
        /// <summary>
        /// Projects each context's HighestIssueSeverity and reduces the values with the
        /// HighestSeverity extension; the params form lets callers pass a fixed set of contexts
        /// without building a collection.
        /// </summary>
        public static EIssueSeverity? GetHighestIssueSeverity(params IEditionContext[] editionContexts)
        {
            return editionContexts.Select(ec => ec.HighestIssueSeverity).HighestSeverity();
        }
        /// <summary>
        /// Extension form of the same reduction, for contexts already held in a sequence.
        /// </summary>
        public static EIssueSeverity? HighestIssueSeverity(this IEnumerable<IEditionContext> editionContexts)
        {
            return editionContexts.Select(ec => ec.HighestIssueSeverity).HighestSeverity();
        }
    }

    /// <summary>
    /// Pane, action manager and editing flag are all read through the parent, so the parent
    /// reference is the only state this class keeps.
    /// </summary>
    public abstract class NestedEditionContext : Utilities.DotNet.Observables.ObservableDisposableObject, INestedEditionContext
    {
        #region constructors
        private protected NestedEditionContext()
        {
        }
        #endregion constructors

        #region properties
        public DocumentPaneVM DocumentPane => ParentEditionContext?.DocumentPane;
        public Utilities.DotNet.UndoRedo.IUndoRedoActionManager ActionManager => DocumentPane?.ActionManager;

        public IEditionContextContainer ParentEditionContext
        {
            get { return m_parentEditionContext; }
            private protected set
            {
                // Assigning the same parent again returns early, so no notifications are raised
                // and the update hook does not run.
                if (Equals(m_parentEditionContext, value))
                    return;

                m_parentEditionContext = value;
                // Derived properties are announced first, then the hook runs with the new parent
                // already stored, and ParentEditionContext itself is announced last.
                OnPropertyChanged(nameof(DocumentPane));
                OnPropertyChanged(nameof(ActionManager));
                OnPropertyChanged(nameof(TraceInfo));
                OnPropertyChanged(nameof(IsEditingEnabled));

                OnParentEditionContextChanged();
                OnPropertyChanged(nameof(ParentEditionContext));
            }
        }

        public abstract EIssueSeverity? HighestIssueSeverity { get; }

        /// <summary>
        /// With no parent, editing is disabled rather than enabled.
        /// </summary>
        public virtual bool IsEditingEnabled => ParentEditionContext?.IsEditingEnabled ?? false;

        protected override string TraceInfo => $"DocumentPane: {DocumentPane?.DocumentRelativePath ?? "null"}, " + base.TraceInfo;
        #endregion properties

        #region simple methods
        public virtual void OnActivate()
        {
        }

        /// <summary>
        /// Gives the whole assembly a way to assign the parent, since the setter is private
        /// protected.
        /// </summary>
        internal void SetParentEditionContext(IEditionContextContainer parent)
        {
            ParentEditionContext = parent;
        }
        #endregion simple methods

        #region event handlers
        public virtual void OnParentEditionContextUpdated()
        {
        }

        private void OnParentEditionContextChanged()
        {
            OnParentEditionContextUpdated();
        }
        #endregion event handlers

        #region fields
        private IEditionContextContainer m_parentEditionContext;
        #endregion fields
    }

    /// <summary>
    /// The DocumentErrorManager is created in the constructor, and every change to its errors comes
    /// back through OnErrorsChangedEvent.
    /// </summary>
    public abstract class NestedEditionContextWithErrorManager : NestedEditionContext
    {
        #region constructors
        private protected NestedEditionContextWithErrorManager()
        {
            ErrorManager = new Errors.DocumentErrorManager(OnErrorsChangedEvent);
        }
        #endregion constructors

        #region properties
        private protected Errors.DocumentErrorManager ErrorManager { get; }

        public override EIssueSeverity? HighestIssueSeverity => ErrorManager.HighestErrorSeverity;

        public Services.Errors.IErrorInfo HighestSeverityError => ErrorManager.HighestSeverityError;
        #endregion properties

        #region events
        public event System.EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;
#endregion events

        #region event handlers

        /// <summary>
        /// Runs after each parent change; handing the new pane to the error manager moves all
        /// current errors from the old pane's error collector to the new one.
        /// </summary>
        public override void OnParentEditionContextUpdated()
        {
            base.OnParentEditionContextUpdated();
            ErrorManager.DocumentPane = DocumentPane;
        }
        #endregion event handlers

        #region methods
        /// <summary>
        /// Detaches the pane handler first, then either disposes the manager, which removes and
        /// disposes every error, or, when finalizing, only drops the manager's pane reference.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (DocumentPane != null)
                DocumentPane.PropertyChanged -= OnDocumentPanePropertyChangedEvent;

            if (disposing)
                ErrorManager.Dispose();
            else
            {
                if (ErrorManager != null)
                    ErrorManager.DocumentPane = null;
            }

            base.Dispose(disposing);
        }

        private protected virtual void OnErrorsUpdated()
        {
        }

        /// <summary>
        /// Order for each change: ErrorsChanged for the property, then both severity properties,
        /// then the OnErrorsUpdated hook that subclasses extend.
        /// </summary>
        private void OnErrorsChangedEvent(string propertyName)
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            OnPropertyChanged(nameof(HighestIssueSeverity));
            OnPropertyChanged(nameof(HighestSeverityError));
            OnErrorsUpdated();
        }

        /// <summary>
        /// Relays the pane's name and path changes as WorkspaceName and WorkspacePath
        /// notifications.
        /// </summary>
        private void OnDocumentPanePropertyChangedEvent(object sender,PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DocumentPane.DocumentName))
                OnPropertyChanged("WorkspaceName");
            else if (e.PropertyName == nameof(DocumentPane.DocumentRelativePath))
                OnPropertyChanged("WorkspacePath");
        }
        #endregion methods
    }

    /// <summary>
    /// Exposes the manager's errors to WPF binding; the public ErrorsChanged event inherited from
    /// the base class satisfies the interface's event.
    /// </summary>
    public abstract class NestedEditionContextWithValidation : NestedEditionContextWithErrorManager, INotifyDataErrorInfo
    {
        #region constructors
        private protected NestedEditionContextWithValidation() :base()
        {
        }
        #endregion constructors

        #region INotifyDataErrorInfo implementation
        bool INotifyDataErrorInfo.HasErrors => ErrorManager.HasErrors;

        /// <summary>
        /// A null name returns entity-level errors; any other string, including empty, is a
        /// property key, and an unknown key gets an empty list created for it.
        /// </summary>
        System.Collections.IEnumerable INotifyDataErrorInfo.GetErrors(string propertyName)
        {
            return ErrorManager.GetErrorsLocalDescriptions(propertyName);
        }
        #endregion INotifyDataErrorInfo implementation

        #region methods
        /// <summary>
        /// HasErrors is implemented explicitly, so its notification is raised by its name as a
        /// string.
        /// </summary>
        private protected override void OnErrorsUpdated()
        {
            OnPropertyChanged("HasErrors");
        }
        #endregion methods
    }
}
