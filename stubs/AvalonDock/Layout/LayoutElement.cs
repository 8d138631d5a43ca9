// Replacement standing in for the AvalonDock library, written from its callers in this repository.

using System.Collections.ObjectModel;

namespace AvalonDock.Layout;

/// <summary>
/// Base of the layout elements.
/// </summary>
public abstract class LayoutElement : ILayoutElement
{
    public ILayoutContainer? Parent { get; internal set; }
}

/// <summary>
/// Children of a layout container: each element added gets the container as parent.
/// </summary>
public sealed class LayoutElementCollection<T> : ObservableCollection<T> where T : LayoutElement
{
    internal LayoutElementCollection(ILayoutContainer owner)
    {
        m_owner = owner;
    }

    protected override void InsertItem(int index, T item)
    {
        item.Parent = m_owner;
        base.InsertItem(index, item);
    }

    protected override void SetItem(int index, T item)
    {
        this[index].Parent = null;
        item.Parent = m_owner;
        base.SetItem(index, item);
    }

    protected override void RemoveItem(int index)
    {
        this[index].Parent = null;
        base.RemoveItem(index);
    }

    protected override void ClearItems()
    {
        foreach (var item in this)
        {
            item.Parent = null;
        }

        base.ClearItems();
    }

    private readonly ILayoutContainer m_owner;
}
