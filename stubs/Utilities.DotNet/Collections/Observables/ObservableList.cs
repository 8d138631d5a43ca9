// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

namespace Utilities.DotNet.Collections.Observables;

/// <summary>
/// List that notifies changes of its contents.
/// </summary>
public class ObservableList<T> : ObservableCollection<T>, IObservableList<T>
{
    public ObservableList()
    {
    }

    public ObservableList(IEnumerable<T> collection) : base(collection)
    {
    }

    /// <summary>
    /// Moves <paramref name="item"/> to <paramref name="newIndex"/>.
    /// </summary>
    /// <exception cref="ArgumentException">The list does not hold the item.</exception>
    public void Move(T item, int newIndex)
    {
        int oldIndex = IndexOf(item);
        if (oldIndex < 0)
        {
            throw new ArgumentException("The item is not in the list", nameof(item));
        }

        Move(oldIndex, newIndex);
    }
}
