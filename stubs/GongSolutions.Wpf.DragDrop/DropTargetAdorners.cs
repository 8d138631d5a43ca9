// Replacement standing in for the GongSolutions.Wpf.DragDrop library (gong-wpf-dragdrop), written from its callers in this repository.

namespace GongSolutions.Wpf.DragDrop;

/// <summary>
/// How the position of a drop is shown on the drop target.
/// </summary>
public enum DropTargetAdorners
{
    /// <summary>
    /// Not shown.
    /// </summary>
    None,

    /// <summary>
    /// A frame around the item under the mouse.
    /// </summary>
    Highlight,

    /// <summary>
    /// A line where the data would be inserted.
    /// </summary>
    Insert,
}
