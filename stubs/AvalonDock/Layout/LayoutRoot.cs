// Replacement standing in for the AvalonDock library, written from its callers in this repository.

using System.Windows.Markup;

namespace AvalonDock.Layout;

/// <summary>
/// Root of a docking layout: its panes of documents (<see cref="LayoutDocumentPane"/>) and of tool panes
/// (<see cref="LayoutAnchorablePane"/>).
/// </summary>
[ContentProperty(nameof(Children))]
public class LayoutRoot : LayoutElement, ILayoutContainer
{
    public LayoutRoot()
    {
        Children = new LayoutElementCollection<LayoutElement>(this);
    }

    public LayoutElementCollection<LayoutElement> Children { get; }

    IEnumerable<ILayoutElement> ILayoutContainer.Children => Children;
}
