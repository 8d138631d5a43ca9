// Replacement standing in for the Utilities.DotNet library (WPF parts), written from its callers in this repository.

using System.Windows;
using System.Windows.Controls;

namespace Utilities.DotNet.WPF.MVVM;

/// <summary>
/// Template selector that shows an item through a view whose type a subclass picks from the item: it
/// creates a template holding a new instance of that view, which takes the item as data context.
/// </summary>
public abstract class MvvmDataTemplateCreator : DataTemplateSelector
{
    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
        if (item is null)
        {
            return null!;
        }

        var viewType = GetViewTypeForItem(item);
        return viewType is null ? null! : CreateTemplate(viewType);
    }

    /// <summary>
    /// The type of the view showing <paramref name="item"/>, or null when no view shows it.
    /// </summary>
    protected abstract Type? GetViewTypeForItem(object item);

    /// <summary>
    /// Creates a template instantiating a view of type <paramref name="viewType"/>.
    /// </summary>
    protected static DataTemplate CreateTemplate(Type viewType)
    {
        var template = new DataTemplate { VisualTree = new FrameworkElementFactory(viewType) };
        template.Seal();
        return template;
    }
}
