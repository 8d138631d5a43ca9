/*
 * Edition contexts tie a document pane to its highest issue severity and editing state and raise
 * property-change notifications. A container can bring a child into view, and a nested context
 * references its container and is told when it updates.
 */
using System.ComponentModel;
using PelteRa.Models.Issues;
using PelteRa.ViewModels.Workspace;

namespace PelteRa.ViewModels.Common.EditionContexts;

public interface IEditionContext : IDisposable, INotifyPropertyChanged
{
    DocumentPaneVM DocumentPane { get; }

    EIssueSeverity? HighestIssueSeverity { get; }

    bool IsEditingEnabled { get; }

    void OnActivate();
}

public interface IEditionContextContainer : IEditionContext
{
    void BringIntoView(IEditionContext child);
}

public interface INestedEditionContext : IEditionContext
{
    IEditionContextContainer ParentEditionContext { get; }

    void OnParentEditionContextUpdated();
}
