// Replacement standing in for the AvalonDock library, written from its callers in this repository.

namespace AvalonDock.Layout;

public static class Extensions
{
    /// <summary>
    /// All elements under <paramref name="element"/>, depth first.
    /// </summary>
    public static IEnumerable<ILayoutElement> Descendents(this ILayoutElement element)
    {
        if (element is not ILayoutContainer container)
        {
            yield break;
        }

        foreach (var child in container.Children)
        {
            yield return child;
            foreach (var descendent in child.Descendents())
            {
                yield return descendent;
            }
        }
    }

    /// <summary>
    /// The nearest container of type <typeparamref name="T"/> above <paramref name="element"/>, or null.
    /// </summary>
    public static T? FindParent<T>(this ILayoutElement element) where T : class
    {
        var parent = element.Parent;
        while (parent != null && parent is not T)
        {
            parent = parent.Parent;
        }

        return parent as T;
    }
}
