// Replacement standing in for the GongSolutions.Wpf.DragDrop library (gong-wpf-dragdrop), written from its callers in this repository.

using System.Windows;

namespace GongSolutions.Wpf.DragDrop;

/// <summary>
/// What is dragged, where it would be dropped, and what the drop target says about it.
/// </summary>
public interface IDropInfo
{
    /// <summary>
    /// The dragged item, or the data object when the drag did not start from a drag source of this
    /// library.
    /// </summary>
    object Data { get; }

    /// <summary>
    /// The item under the mouse, or null when the mouse is over no item.
    /// </summary>
    object? TargetItem { get; }

    /// <summary>
    /// The index, among the items of the items control under the mouse, at which the data would be
    /// inserted: before the item under the mouse when over its upper half, after it otherwise.
    /// </summary>
    int InsertIndex { get; }

    /// <summary>
    /// The effects the drop would have; None refuses it.
    /// </summary>
    DragDropEffects Effects { get; set; }

    /// <summary>
    /// How the drop position is shown.
    /// </summary>
    DropTargetAdorners DropTargetAdorner { get; set; }
}
