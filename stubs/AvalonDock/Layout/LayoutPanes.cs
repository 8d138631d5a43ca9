// Replacement standing in for the AvalonDock library, written from its callers in this repository.

using System.Windows.Markup;

namespace AvalonDock.Layout;

/// <summary>
/// A group of documents or tool panes shown together, one at a time, with a tab each.
/// </summary>
[ContentProperty(nameof(Children))]
public abstract class LayoutPane<T> : LayoutElement, ILayoutContainer where T : LayoutContent
{
    protected LayoutPane()
    {
        Children = new LayoutElementCollection<T>(this);
    }

    public LayoutElementCollection<T> Children { get; }

    IEnumerable<ILayoutElement> ILayoutContainer.Children => Children;
}

/// <summary>
/// A pane of documents.
/// </summary>
public class LayoutDocumentPane : LayoutPane<LayoutDocument>
{
}

/// <summary>
/// A pane of tool panes (anchorables), found by its <see cref="Name"/>.
/// </summary>
public class LayoutAnchorablePane : LayoutPane<LayoutAnchorable>
{
    public string? Name { get; set; }
}
