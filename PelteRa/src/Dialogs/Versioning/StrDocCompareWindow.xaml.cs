using PelteRa.Assessment.Core.StructuredDocuments;
using PelteRa.ViewModels.Dialogs.Versioning;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Utilities.DotNet.WPF;

namespace PelteRa.Dialogs.Versioning
{
  // Side-by-side comparison: baseline rows on the left, current rows on the right, and every changed
  // row joined to its counterpart by a curve drawn on the canvas between the two lists.
  //
  // The canvas is an overlay only. Curve positions are read from each card's laid-out position, never
  // placed by hand.
  public partial class StrDocCompareWindow : Window
  {
    private bool m_redrawScheduled;

    private static readonly Brush ChangedBrush = Frozen("#FFF0A500");
    private static readonly Brush AddedBrush = Frozen("#FF34A853");
    private static readonly Brush RemovedBrush = Frozen("#FFE53935");
    private static readonly Brush UnchangedBrush = Frozen("#FFD9D9D9");

    public StrDocCompareWindow(StrDocSideBySideVM viewModel)
    {
      InitializeComponent();
      DataContext = viewModel;

      // Row changes move cards, so the curves must be redrawn; both sides share one handler.
      viewModel.LeftRows.CollectionChanged += OnRowsChanged;
      viewModel.RightRows.CollectionChanged += OnRowsChanged;

      // Card geometry only exists after layout, so the curves are redrawn once loaded and on every resize.
      Loaded += (_, _) => ScheduleRedraw();
      SizeChanged += (_, _) => ScheduleRedraw();

      LeftList.PreviewMouseLeftButtonDown += OnCardClicked;
      // Preview event, so the click is seen even when a child control inside the card handles it.
      RightList.PreviewMouseLeftButtonDown += OnCardClicked;
    }

    private void OnRowsChanged(object sender, NotifyCollectionChangedEventArgs e) => ScheduleRedraw();

    // Clicking a card makes its row the current row.
    private void OnCardClicked(object sender, MouseButtonEventArgs e)
    {
      if (DataContext is not StrDocSideBySideVM vm || sender is not ItemsControl list)
      {
        return;
      }

      // Maps the clicked element up to its item container; a click outside any card gives null and
      // is ignored.
      DependencyObject clicked = ItemsControl.ContainerFromElement(list, (DependencyObject)e.OriginalSource);
      if (clicked is FrameworkElement { DataContext: StrDocRowVM row })
      {
        vm.CurrentRow = row;
      }
    }

    private void ScheduleRedraw()
    {
      // Coalesces many triggers into one redraw; the flag is cleared before drawing so later
      // changes schedule again.
      if (m_redrawScheduled) return;

      m_redrawScheduled = true;
      Dispatcher.BeginInvoke(() =>
      {
        m_redrawScheduled = false;
        DrawConnectors();
      }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void DrawConnectors()
    {
      if (DataContext is not StrDocSideBySideVM vm)
      {
        return;
      }

      // Cleared before the width check so a collapsed canvas shows no stale curves.
      Connectors.Children.Clear();
      double width = Connectors.ActualWidth;
      if (width <= 0)
      {
        return;
      }

      // Left cards drive the connections: a card with a right-hand counterpart is joined to it, one
      // without ends in a dot halfway across. Pure insertions have no left card and are picked up from
      // the right side below.
      foreach (StrDocRowVM row in vm.LeftRows)
      {
        // Containers not generated yet yield null and are skipped; the next scheduled redraw picks
        // them up.
        if (LeftList.ItemContainerGenerator.ContainerFromItem(row) is not FrameworkElement leftCard)
        {
          continue;
        }

        double y = CenterY(leftCard);
        if (row.HasRight &&
            RightList.ItemContainerGenerator.ContainerFromItem(row) is FrameworkElement rightCard)
        {
          // The same row object is looked up in both lists, so a row appearing on both sides is
          // joined card to card.
          AddSpline(0, y, width, CenterY(rightCard), BrushFor(row.Kind), row.Kind == RowKind.Changed ? 2.5 : 1.4);
        }
        else
        {
          AddSpline(0, y, width * 0.5, y, RemovedBrush, 2.5);
          AddDot(width * 0.5, y, RemovedBrush);
        }
      }

      // Pure insertions: a new block with no baseline counterpart.
      foreach (StrDocRowVM row in vm.RightRows)
      {
        // Rows with a left card were already drawn in the first loop.
        if (row.HasLeft ||
            RightList.ItemContainerGenerator.ContainerFromItem(row) is not FrameworkElement rightCard)
        {
          continue;
        }

        double y = CenterY(rightCard);
        AddSpline(width, y, width * 0.5, y, AddedBrush, 2.5);
        AddDot(width * 0.5, y, AddedBrush);
      }
    }

    private double CenterY(FrameworkElement card)
    {
      // Card midpoint in canvas coordinates; a card 40 high at offset 100 gives y 120.
      return card.TransformToVisual(Connectors).Transform(new Point(0, card.ActualHeight / 2)).Y;
    }

    // A cubic Bézier from (x1, y1) to (x2, y2) with both control points at the horizontal midpoint.
    private void AddSpline(double x1, double y1, double x2, double y2, Brush stroke, double thickness)
    {
      double mid = (x1 + x2) / 2;
      PathFigure figure = new()
      {
        StartPoint = new Point(x1, y1),
        Segments =
        {
          new BezierSegment(new Point(mid, y1), new Point(mid, y2), new Point(x2, y2), isStroked: true)
        }
      };

      Connectors.Children.Add(new Path
      {
        Data = new PathGeometry { Figures = { figure } },
        Stroke = stroke,
        StrokeThickness = thickness,
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round,
        SnapsToDevicePixels = true
      });
    }

    private void AddDot(double x, double y, Brush fill)
    {
      Ellipse dot = new()
      {
        Width = 7,
        Height = 7,
        Fill = fill
      };
      // Offsets by half of the 7-pixel size so the dot is centred on (x, y).
      Canvas.SetLeft(dot, x - 3.5);
      Canvas.SetTop(dot, y - 3.5);
      Connectors.Children.Add(dot);
    }

    private static Brush BrushFor(RowKind kind) => kind switch
    {
      RowKind.Changed => ChangedBrush,
      RowKind.Added => AddedBrush,
      RowKind.Removed => RemovedBrush,
      _ => UnchangedBrush
    };

    private static Brush Frozen(string hex)
    {
      Brush brush = (Brush)new BrushConverter().ConvertFromString(hex);
      // Frozen so the shared static brushes can be used from any thread and are not modified.
      brush.Freeze();
      return brush;
    }
  }
}
