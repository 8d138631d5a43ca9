// Replacement standing in for the AvalonDock library, written from its callers in this repository.

using System.Windows;
using System.Windows.Input;

namespace AvalonDock.Controls;

/// <summary>
/// What a document's tab acts through: its item (<see cref="Model"/>) and the command its close
/// button runs, which <see cref="DockingManager.LayoutItemContainerStyle"/> sets. The layout item is
/// its own data context, so the style binds to "Model.…".
/// </summary>
public class LayoutItem : FrameworkElement
{
    public static readonly DependencyProperty CloseCommandProperty = DependencyProperty.Register(
        nameof(CloseCommand), typeof(ICommand), typeof(LayoutItem));

    internal LayoutItem(object? model, Style? style)
    {
        Model = model;
        DataContext = this;
        Style = style;
    }

    /// <summary>
    /// The item of the documents source that the tab shows.
    /// </summary>
    public object? Model { get; }

    /// <summary>
    /// The command the tab's close button runs; without one the button does nothing.
    /// </summary>
    public ICommand? CloseCommand
    {
        get => (ICommand?)GetValue(CloseCommandProperty);
        set => SetValue(CloseCommandProperty, value);
    }
}
