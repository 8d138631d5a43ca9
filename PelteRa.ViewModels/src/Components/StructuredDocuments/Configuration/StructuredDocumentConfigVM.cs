/*
 * Hosts the tabs of the structured document configuration editor as an edition context nested
 * under a StructuredDocumentVM. The private constructor, reached through Create, adds one
 * item-types tab, subscribes to its PropertyChanged and selects the first tab; Create then assigns
 * the parent. The issue severity shown here is aggregated from the tabs and re-raised whenever a
 * tab reports a HighestIssueSeverity change. Activation goes to the selected tab, while parent
 * updates go to every tab. Dispose unsubscribes from the tabs and, when disposing, also disposes
 * them and their collection.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Issues;
using PelteRa.ViewModels.Common.EditionContexts;
using PelteRa.ViewModels.Components.StructuredDocuments.Configuration.Pages;
using Utilities.DotNet;
using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.WPF.Commands;

namespace PelteRa.ViewModels.Components.StructuredDocuments.Configuration
{
    /// <summary>
    /// View model of structured document configuration view
    /// (The structured document configuration editor in itself,
    /// which is linked to <see cref="StructuredDocumentVM.EConfigOrEditionView"/>.Config)
    /// </summary>
    public class StructuredDocumentConfigVM : NestedEditionContext, IEditionContextContainer, StructuredDocumentVM.ISubView, IContextLocaterVM
    {
        public IObservableReadOnlyCollection<StructuredDocumentConfigTabVM> Tabs => m_tabs;

        public StructuredDocumentConfigTabVM SelectedTab
        {
            get { return m_selectedTab; }
            set
            {
                // Assigning the tab that is already selected raises no PropertyChanged.
                if(Equals(m_selectedTab, value))
                    return;

                m_selectedTab = value;
                OnPropertyChanged(nameof(SelectedTab));
            }
        }

        public ICommand CloseCommand { get; }

        /// <summary>
        /// Kept current in the view by OnTabPropertyChangedEvent, which re-raises the tabs'
        /// severity changes for this property.
        /// </summary>
        public override EIssueSeverity? HighestIssueSeverity => EditionContextHelper.HighestIssueSeverity(m_tabs);


        public override void OnActivate()
        {
            // Only the selected tab is activated; the null-conditional covers the case of no
            // selection.
            SelectedTab?.OnActivate();
        }

        /// <summary>
        /// Always returns false, so path-based navigation does not resolve into this view.
        /// </summary>
        public bool BringIntoView(PathIdTraverser traverser)
        {
            return false;
        }

        public void BringIntoView(IEditionContext child)
        {
            // Only a tab child changes the selection; any other child still bubbles up below.
            if(child is StructuredDocumentConfigTabVM tab) // Called from child
                SelectedTab = tab;

            // ParentEditionContext is dereferenced without a check, so this relies on Create
            // having set the parent.
            ParentEditionContext.BringIntoView(this); // Bubble up BringIntoView()
        }

        public override void OnParentEditionContextUpdated()
        {
            base.OnParentEditionContextUpdated();

            // Update configurations tabs
            foreach(var tab in m_tabs)
                tab.OnParentEditionContextUpdated();
        }

        internal static StructuredDocumentConfigVM Create(IStructuredDocument document, StructuredDocumentVM parent)
        {
            // The parent is set in the object initializer, which runs only after the constructor
            // has finished.
            return new StructuredDocumentConfigVM(document) { ParentEditionContext = parent };
        }

        protected override void Dispose(bool disposing)
        {
            // Detaching the handlers runs whether or not disposing is true.
            foreach(var tab in m_tabs)
                tab.PropertyChanged -= OnTabPropertyChangedEvent;

            if(disposing)
            {
                m_tabs.DisposeAll();
                m_tabs.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// The cast succeeds only because Create always assigns a StructuredDocumentVM as parent.
        /// </summary>
        private StructuredDocumentVM ParentDocument => (StructuredDocumentVM)ParentEditionContext;

        private StructuredDocumentConfigTabVM m_selectedTab;

        private readonly ObservableCollection<StructuredDocumentConfigTabVM> m_tabs = new ObservableCollection<StructuredDocumentConfigTabVM>();

        #region Constructors

        private StructuredDocumentConfigVM(IStructuredDocument document)
        {
            m_model = document.Configuration;

            // The lambda reads ParentDocument only when the command runs, because the parent is
            // not yet set while the constructor runs.
            CloseCommand = new DelegateCommand(() => ParentDocument.ShowEditor());

            // Add configuration item type configuration tab
            AddTab(StructuredDocumentItemTypesConfigVM.Create(document, this));

            // First() would throw on an empty list; the AddTab call above guarantees one entry.
            SelectedTab = m_tabs.First();
        }

        #endregion

        private void AddTab(StructuredDocumentConfigTabVM tab)
        {
            m_tabs.Add(tab);

            // This subscription is removed again in Dispose.
            tab.PropertyChanged += OnTabPropertyChangedEvent;
        }

        private void OnTabPropertyChangedEvent(object sender, PropertyChangedEventArgs e)
        {
            // Only severity changes are forwarded; other tab property changes are ignored.
            if(e.PropertyName == nameof(HighestIssueSeverity))
                OnPropertyChanged(nameof(HighestIssueSeverity));
        }

        /// <summary>
        /// Represented model (Note: <see cref="StructuredDocumentVM"/> also has a configuration model,
        /// but it is a different instance than the represented one as
        /// <see cref="IStructuredDocument"/> might also represent the specification at design time).
        /// </summary>
        private readonly IStructuredDocumentConfig m_model;
    }
}
