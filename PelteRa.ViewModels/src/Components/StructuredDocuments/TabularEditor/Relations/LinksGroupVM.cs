using System.ComponentModel;
using System.Linq;
using Utilities.DotNet;
using Utilities.DotNet.Collections.Observables;
using PelteRa.Models.Issues;
using PelteRa.ViewModels.Common.EditionContexts;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.Relations
{
    /// <summary>
    /// Models a group of links that (language) traceability tools show under its own section (links
    /// from/to a same document, for instance). It allows constructing a hierarchical list of groups and links
    /// that can then become the backend of a GUI list.
    /// </summary>
    public abstract class LinksGroupVM : NestedEditionContextWithErrorManager, IEditionContextContainer
    {
        #region Accessors

        /// <summary>
        /// Gets the text that represents this instance.
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// Gets the value that provides extra information and could be shown, for instance, as a
        /// tooltip text.
        /// </summary>
        public virtual string Tooltip => null;

        /// <summary>
        /// Gets the type of links that this instance groups.
        /// </summary>
        public ELinksDirection Direction { get; }

        /// <summary>
        /// Gets all child elements.
        /// </summary>
        public IObservableReadOnlyCollection<ILinksGroupChild> Children => m_children;
        private readonly ObservableCollection<ILinksGroupChild> m_children = new ObservableCollection<ILinksGroupChild>();

        private bool m_isExpanded;

        /// <inheritdoc/>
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

        /// <inheritdoc/>
        public override EIssueSeverity? HighestIssueSeverity
        {
            get
            {
                // The severity combines this group's own errors with each child's severity. Every
                // child must raise HighestIssueSeverity whenever its own value changes.
                return Children.Select(l => l.HighestIssueSeverity).Append(base.HighestIssueSeverity).HighestSeverity();
            }
        }

        #endregion

        #region IEditionContextContainer implementation

        /// <inheritdoc/>
        public void BringIntoView(IEditionContext child)
        {
            // The group is expanded before the request is forwarded upward, so the child becomes
            // visible once the ancestors scroll to it.
            IsExpanded = true;
            ParentEditionContext.BringIntoView(this);
        }

        #endregion

        /// <inheritdoc/>
        public override void OnParentEditionContextUpdated()
        {
            base.OnParentEditionContextUpdated();

            // Children hold edition-context state derived from the parent, so they must be
            // refreshed after this group's own refresh.
            foreach (var c in m_children)
                c.OnParentEditionContextUpdated();
        }

        /// <summary>
        /// Performs the actual instance initialization of the <see cref="LinksGroupVM" /> class.
        /// </summary>
        /// <param name="direction">
        /// The value that will be assigned to the <see cref="Direction" /> property.
        /// </param>
        private protected LinksGroupVM(ELinksDirection direction)
        {
            Direction = direction;
        }

        private protected void AddChild(ILinksGroupChild child)
        {
            // A child added under a group that is already at Warning or above is blocked from
            // publishing its errors. This mirrors OnErrorsUpdated.
            child.IsErrorsPublicationBlocked = HighestIssueSeverity >= EIssueSeverity.Warning;
            m_children.Add(child);
            child.PropertyChanged += OnChildPropertyChangedEvent;
            OnPropertyChanged(nameof(HighestIssueSeverity));
        }

        private protected void RemoveChild(ILinksGroupChild child)
        {
            // Unsubscribing first stops a removed child from raising severity changes on this
            // group.
            child.PropertyChanged -= OnChildPropertyChangedEvent;
            m_children.Remove(child);
            OnPropertyChanged(nameof(HighestIssueSeverity));
        }

        protected override void Dispose(bool disposing)
        {
            // Handlers are detached even on finalizer paths. The children themselves are disposed
            // only when disposing is true.
            foreach (var c in m_children)
                c.PropertyChanged -= OnChildPropertyChangedEvent;

            if (disposing)
            {
                m_children.DisposeAll();
                m_children.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <inheritdoc/>
        private protected override void OnErrorsUpdated()
        {
            // When this group's own or aggregated severity reaches Warning, children stop publishing
            // their errors separately, so the issue is reported only once.
            var blockPropagation = HighestIssueSeverity >= EIssueSeverity.Warning;
            foreach (var c in m_children)
                c.IsErrorsPublicationBlocked = blockPropagation;

            base.OnErrorsUpdated();
        }

        #region Event processing

        private void OnChildPropertyChangedEvent(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(HighestIssueSeverity))
                OnPropertyChanged(nameof(HighestIssueSeverity));
        }

        #endregion
    }
}
