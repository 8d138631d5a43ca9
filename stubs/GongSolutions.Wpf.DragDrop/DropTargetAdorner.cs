// Replacement standing in for the GongSolutions.Wpf.DragDrop library (gong-wpf-dragdrop), written from its callers in this repository.

using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace GongSolutions.Wpf.DragDrop;

/// <summary>
/// Shows on the drop target where a drop would land: a frame around the item under the mouse, or a line
/// where the data would be inserted.
/// </summary>
internal sealed class DropTargetAdorner : Adorner
{
    public DropTargetAdorner(UIElement adornedElement, DropInfo dropInfo)
        : base(adornedElement)
    {
        m_dropInfo = dropInfo;
        IsHitTestVisible = false;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var container = m_dropInfo.TargetContainer;
        if (container == null || !container.IsVisible)
        {
            return;
        }

        var bounds = container.TransformToAncestor(AdornedElement).TransformBounds(new Rect(container.RenderSize));
        if (m_dropInfo.DropTargetAdorner == DropTargetAdorners.Highlight)
        {
            drawingContext.DrawRectangle(null, s_pen, bounds);
        }
        else if (m_dropInfo.DropTargetAdorner == DropTargetAdorners.Insert)
        {
            var y = m_dropInfo.IsAfterTargetContainer ? bounds.Bottom : bounds.Top;
            drawingContext.DrawLine(s_pen, new Point(bounds.Left, y), new Point(bounds.Right, y));
        }
    }

    private static readonly Pen s_pen = CreatePen();

    private static Pen CreatePen()
    {
        var pen = new Pen(SystemColors.HighlightBrush, 2);
        pen.Freeze();
        return pen;
    }

    private readonly DropInfo m_dropInfo;
}
