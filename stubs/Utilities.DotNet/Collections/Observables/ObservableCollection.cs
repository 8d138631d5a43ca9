// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.


namespace Utilities.DotNet.Collections.Observables;

/// <summary>
/// Collection that notifies changes of its contents (a <see cref="System.Collections.ObjectModel.ObservableCollection{T}"/>
/// that can be exposed through the read-only observable interfaces). Disposing it lets its items go
/// without notifying the change: the owner disposes it when it is torn down.
/// </summary>
public class ObservableCollection<T> : System.Collections.ObjectModel.ObservableCollection<T>, IListEx<T>, IObservableReadOnlyList<T>, IDisposable
{
    public ObservableCollection()
    {
    }

    public ObservableCollection(IEnumerable<T> collection) : base(collection)
    {
    }

    /// <summary>
    /// Adds the items of <paramref name="items"/> at the end, notifying each addition.
    /// </summary>
    public void AddRange(IEnumerable<T> items)
    {
        foreach (T item in items.ToList())
        {
            Add(item);
        }
    }

    bool IReadOnlyCollectionEx<T>.Contains(object? item) => ItemMatching.TryGetItem(item, out T value) && Contains(value);

    int IReadOnlyListEx<T>.IndexOf(object? item) => ItemMatching.TryGetItem(item, out T value) ? IndexOf(value) : -1;

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            Items.Clear();
        }
    }
}
