// Replacement standing in for the Utilities.DotNet library (WPF parts), written from its callers in this repository.

using System.Windows;

namespace Utilities.DotNet.WPF.MVVM;

/// <summary>
/// Template selector that shows an item through a view whose type a subclass picks from the item; the
/// template of each view type is made once and reused.
/// </summary>
public abstract class MvvmDataTemplateSelector : MvvmDataTemplateCreator
{
    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
        if (item is null)
        {
            return null!;
        }

        var viewType = GetViewTypeForItem(item);
        if (viewType is null)
        {
            return null!;
        }

        if (!m_templates.TryGetValue(viewType, out var template))
        {
            template = CreateTemplate(viewType);
            m_templates.Add(viewType, template);
        }

        return template;
    }

    private readonly Dictionary<Type, DataTemplate> m_templates = new();
}
