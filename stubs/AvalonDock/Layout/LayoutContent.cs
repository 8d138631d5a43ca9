// Replacement standing in for the AvalonDock library, written from its callers in this repository.

namespace AvalonDock.Layout;

/// <summary>
/// A document or tool pane in the layout, showing <see cref="Content"/>.
/// </summary>
public abstract class LayoutContent : LayoutElement
{
    public object? Content { get; set; }
}

/// <summary>
/// A document.
/// </summary>
public class LayoutDocument : LayoutContent
{
}

/// <summary>
/// A tool pane, which can also be hidden at a side of the window and shown from there.
/// </summary>
public class LayoutAnchorable : LayoutContent
{
    /// <summary>
    /// Width when shown from a side of the window.
    /// </summary>
    public double AutoHideWidth { get; set; }

    /// <summary>
    /// Height when shown from a side of the window.
    /// </summary>
    public double AutoHideHeight { get; set; }

    /// <summary>
    /// Whether it shows from a side of the window when the mouse hovers over its tab there.
    /// </summary>
    public bool CanShowOnHover { get; set; } = true;

    /// <summary>
    /// Whether it can be docked among the documents.
    /// </summary>
    public bool CanDockAsTabbedDocument { get; set; } = true;
}
