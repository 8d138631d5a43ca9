// Replacement standing in for the Utilities.DotNet library (WPF parts), written from its callers in this repository.

using System.Windows;
using System.Windows.Media;

namespace Utilities.DotNet.WPF.Extensions;

public static class DependencyObjectExtensions
{
    /// <summary>
    /// The nearest ancestor of <paramref name="element"/> of type <typeparamref name="T"/> in the visual
    /// tree, or null when there is none.
    /// </summary>
    public static T? GetVisualAncestor<T>(this DependencyObject element) where T : DependencyObject
    {
        var current = VisualTreeHelper.GetParent(element);
        while (current != null && current is not T)
        {
            current = VisualTreeHelper.GetParent(current);
        }

        return (T?)current;
    }
}
