using PelteRa.ViewModels.Common.EditionContexts;

namespace PelteRa.ViewModels.Components.StructuredDocuments.Configuration.Pages
{
    /// <summary>
    /// Base class for all structured document configuration tab view models
    /// </summary>
    public abstract class StructuredDocumentConfigTabVM : NestedEditionContext
    {
        // Page title
        public abstract string TabName { get; }

        /// <summary>
        /// The tab name goes in front of the base trace info so log lines name the tab.
        /// </summary>
        protected override string TraceInfo => "TabName: " + TabName + ", " + base.TraceInfo;
    }
}
