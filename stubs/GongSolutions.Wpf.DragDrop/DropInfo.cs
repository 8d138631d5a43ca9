// Replacement standing in for the GongSolutions.Wpf.DragDrop library (gong-wpf-dragdrop), written from its callers in this repository.

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GongSolutions.Wpf.DragDrop;

/// <summary>
/// Drop information read from a drag event over an element.
/// </summary>
internal sealed class DropInfo : IDropInfo
{
    public DropInfo(UIElement target, DragEventArgs e)
    {
        Data = e.Data.GetDataPresent(DragDrop.DataFormat) ? e.Data.GetData(DragDrop.DataFormat) : e.Data;

        // The item under the mouse is the one of the nearest item container up from the element hit.
        var element = e.OriginalSource as DependencyObject;
        while (element != null && element != target && ItemsControl.ItemsControlFromItemContainer(element) == null)
        {
            element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
        }

        var itemsControl = element != null ? ItemsControl.ItemsControlFromItemContainer(element) : null;
        if (itemsControl != null && element is FrameworkElement container)
        {
            TargetContainer = container;
            TargetItem = itemsControl.ItemContainerGenerator.ItemFromContainer(container);
            var index = itemsControl.ItemContainerGenerator.IndexFromContainer(container);
            var isLowerHalf = e.GetPosition(container).Y > container.ActualHeight / 2;
            InsertIndex = isLowerHalf ? index + 1 : index;
            IsAfterTargetContainer = isLowerHalf;
        }
        else if (target is ItemsControl targetItemsControl)
        {
            InsertIndex = targetItemsControl.Items.Count;
        }
    }

    public object Data { get; }

    public object? TargetItem { get; }

    public int InsertIndex { get; }

    public DragDropEffects Effects { get; set; } = DragDropEffects.None;

    public DropTargetAdorners DropTargetAdorner { get; set; } = DropTargetAdorners.None;

    /// <summary>
    /// The item container under the mouse, or null.
    /// </summary>
    public FrameworkElement? TargetContainer { get; }

    /// <summary>
    /// Whether the data would go after the item container under the mouse rather than before it.
    /// </summary>
    public bool IsAfterTargetContainer { get; }
}
