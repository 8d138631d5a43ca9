// Replacement standing in for the GongSolutions.Wpf.DragDrop library (gong-wpf-dragdrop), written from its callers in this repository.

using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;

namespace GongSolutions.Wpf.DragDrop;

/// <summary>
/// Attached properties for dragging the items of an items control and dropping data on an element.
/// <list type="bullet">
/// <item><see cref="IsDragSourceProperty"/>: pressing the left button on an item and moving the mouse
/// starts dragging that item.</item>
/// <item><see cref="IsDropTargetProperty"/>: data dragged over the element is shown to the drop handler,
/// which says whether and how it can be dropped (<see cref="IDropTarget.DragOver"/>), and a drop it
/// accepts is given to it (<see cref="IDropTarget.Drop"/>). The drop handler is
/// <see cref="DropHandlerProperty"/>, or, when that is not set, the item under the mouse or else the
/// element's data context, whichever is an <see cref="IDropTarget"/>.</item>
/// </list>
/// </summary>
public static class DragDrop
{
    /// <summary>
    /// Data format under which a dragged item travels.
    /// </summary>
    internal const string DataFormat = "GongSolutions.Wpf.DragDrop";

    public static readonly DependencyProperty IsDragSourceProperty = DependencyProperty.RegisterAttached(
        "IsDragSource", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDragSourceChanged));

    public static readonly DependencyProperty IsDropTargetProperty = DependencyProperty.RegisterAttached(
        "IsDropTarget", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDropTargetChanged));

    public static readonly DependencyProperty DropHandlerProperty = DependencyProperty.RegisterAttached(
        "DropHandler", typeof(IDropTarget), typeof(DragDrop), new PropertyMetadata(null));

    public static bool GetIsDragSource(DependencyObject d) => (bool)d.GetValue(IsDragSourceProperty);

    public static void SetIsDragSource(DependencyObject d, bool value) => d.SetValue(IsDragSourceProperty, value);

    public static bool GetIsDropTarget(DependencyObject d) => (bool)d.GetValue(IsDropTargetProperty);

    public static void SetIsDropTarget(DependencyObject d, bool value) => d.SetValue(IsDropTargetProperty, value);

    public static IDropTarget? GetDropHandler(DependencyObject d) => (IDropTarget?)d.GetValue(DropHandlerProperty);

    public static void SetDropHandler(DependencyObject d, IDropTarget? value) => d.SetValue(DropHandlerProperty, value);

    #region Drag Source

    private static void OnIsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element)
        {
            return;
        }

        element.PreviewMouseLeftButtonDown -= OnDragSourceMouseDown;
        element.PreviewMouseMove -= OnDragSourceMouseMove;
        if ((bool)e.NewValue)
        {
            element.PreviewMouseLeftButtonDown += OnDragSourceMouseDown;
            element.PreviewMouseMove += OnDragSourceMouseMove;
        }
    }

    private static void OnDragSourceMouseDown(object sender, MouseButtonEventArgs e)
    {
        s_dragItem = null;
        var element = e.OriginalSource as DependencyObject;
        while (element != null && element != sender && ItemsControl.ItemsControlFromItemContainer(element) == null)
        {
            element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
        }

        var itemsControl = element != null ? ItemsControl.ItemsControlFromItemContainer(element) : null;
        if (itemsControl != null)
        {
            s_dragItem = itemsControl.ItemContainerGenerator.ItemFromContainer(element);
            s_dragStart = e.GetPosition((IInputElement)sender);
        }
    }

    private static void OnDragSourceMouseMove(object sender, MouseEventArgs e)
    {
        if (s_dragItem == null || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        var moved = e.GetPosition((IInputElement)sender) - s_dragStart;
        if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        var item = s_dragItem;
        s_dragItem = null;
        System.Windows.DragDrop.DoDragDrop((DependencyObject)sender, new DataObject(DataFormat, item), DragDropEffects.All);
    }

    #endregion
    #region Drop Target

    private static void OnIsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element)
        {
            return;
        }

        element.DragOver -= OnDropTargetDragOver;
        element.DragLeave -= OnDropTargetDragLeave;
        element.Drop -= OnDropTargetDrop;
        if ((bool)e.NewValue)
        {
            element.AllowDrop = true;
            element.DragOver += OnDropTargetDragOver;
            element.DragLeave += OnDropTargetDragLeave;
            element.Drop += OnDropTargetDrop;
        }
    }

    /// <summary>
    /// Asks the drop handler about the drag; null when there is no handler.
    /// </summary>
    private static DropInfo? QueryDropHandler(UIElement target, DragEventArgs e, out IDropTarget? handler)
    {
        var dropInfo = new DropInfo(target, e);
        handler = GetDropHandler(target) ?? dropInfo.TargetItem as IDropTarget ?? (target as FrameworkElement)?.DataContext as IDropTarget;
        if (handler == null)
        {
            return null;
        }

        handler.DragOver(dropInfo);
        return dropInfo;
    }

    private static void OnDropTargetDragOver(object sender, DragEventArgs e)
    {
        var target = (UIElement)sender;
        var dropInfo = QueryDropHandler(target, e, out _);
        e.Effects = dropInfo?.Effects ?? DragDropEffects.None;
        e.Handled = true;

        RemoveAdorner();
        if (dropInfo != null && dropInfo.Effects != DragDropEffects.None && dropInfo.DropTargetAdorner != DropTargetAdorners.None)
        {
            var layer = AdornerLayer.GetAdornerLayer(target);
            if (layer != null)
            {
                s_adorner = new DropTargetAdorner(target, dropInfo);
                layer.Add(s_adorner);
            }
        }
    }

    private static void OnDropTargetDragLeave(object sender, DragEventArgs e)
    {
        RemoveAdorner();
    }

    private static void OnDropTargetDrop(object sender, DragEventArgs e)
    {
        RemoveAdorner();
        var dropInfo = QueryDropHandler((UIElement)sender, e, out var handler);
        if (dropInfo != null && dropInfo.Effects != DragDropEffects.None)
        {
            handler!.Drop(dropInfo);
        }

        e.Effects = dropInfo?.Effects ?? DragDropEffects.None;
        e.Handled = true;
    }

    private static void RemoveAdorner()
    {
        if (s_adorner != null)
        {
            AdornerLayer.GetAdornerLayer(s_adorner.AdornedElement)?.Remove(s_adorner);
            s_adorner = null;
        }
    }

    #endregion

    private static object? s_dragItem;
    private static Point s_dragStart;
    private static DropTargetAdorner? s_adorner;
}
