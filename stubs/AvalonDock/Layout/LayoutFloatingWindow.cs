// Replacement standing in for the AvalonDock library, written from its callers in this repository.

namespace AvalonDock.Layout;

/// <summary>
/// A window floating apart from the main one, holding panes. The docking manager of this replacement
/// docks everything in its window and makes none, so no element has one as parent.
/// </summary>
public abstract class LayoutFloatingWindow : LayoutElement, ILayoutContainer
{
    public abstract IEnumerable<ILayoutElement> Children { get; }
}
