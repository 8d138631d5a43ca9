using PelteRa.ViewModels.Common.EditionContexts;

namespace PelteRa.ViewModels.Components.StructuredDocuments;

public sealed partial class StructuredDocumentVM
{
    /// <summary>
    /// A view of the document shown in its pane: the tabular editor or the configuration. Only one
    /// is active at a time (<see cref="ActiveSubView"/>); each is the container of the edition
    /// contexts shown in it, and <see cref="IEditionContext.OnActivate"/> is called when it becomes
    /// the active one.
    /// </summary>
    public interface ISubView : IEditionContextContainer
    {
    }
}
