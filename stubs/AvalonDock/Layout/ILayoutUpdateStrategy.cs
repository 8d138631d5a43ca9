// Replacement standing in for the AvalonDock library, written from its callers in this repository.

namespace AvalonDock.Layout;

/// <summary>
/// Places the documents and tool panes (anchorables) that a docking manager is given. The docking manager
/// asks it before placing one; when it answers false the docking manager puts the element in the
/// destination container it proposed.
/// </summary>
public interface ILayoutUpdateStrategy
{
    /// <returns>Whether the strategy placed <paramref name="anchorableToShow"/> itself.</returns>
    bool BeforeInsertAnchorable(LayoutRoot layout, LayoutAnchorable anchorableToShow, ILayoutContainer destinationContainer);

    void AfterInsertAnchorable(LayoutRoot layout, LayoutAnchorable anchorableShown);

    /// <returns>Whether the strategy placed <paramref name="anchorableToShow"/> itself.</returns>
    bool BeforeInsertDocument(LayoutRoot layout, LayoutDocument anchorableToShow, ILayoutContainer destinationContainer);

    void AfterInsertDocument(LayoutRoot layout, LayoutDocument anchorableShown);
}
