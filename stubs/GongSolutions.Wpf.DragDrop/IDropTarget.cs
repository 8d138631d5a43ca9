// Replacement standing in for the GongSolutions.Wpf.DragDrop library (gong-wpf-dragdrop), written from its callers in this repository.

namespace GongSolutions.Wpf.DragDrop;

/// <summary>
/// Decides what a drag over an element does and carries out the drop (see <see cref="DragDrop"/>).
/// </summary>
public interface IDropTarget
{
    /// <summary>
    /// Called while data is dragged over the target: sets <see cref="IDropInfo.Effects"/> (None refuses
    /// the drop) and the adorner showing where it would land.
    /// </summary>
    void DragOver(IDropInfo dropInfo);

    /// <summary>
    /// Called when the data is dropped on the target.
    /// </summary>
    void Drop(IDropInfo dropInfo);
}
