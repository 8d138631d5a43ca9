// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

namespace Utilities.DotNet.Collections;

/// <summary>
/// Read-only collection that can tell whether it holds an item. Covariant, so a collection of a
/// derived type can be used as a collection of its base type; the item searched for is therefore
/// taken as an object.
/// </summary>
public interface IReadOnlyCollectionEx<out T> : IReadOnlyCollection<T>
{
    /// <summary>
    /// Whether the collection holds <paramref name="item"/>.
    /// </summary>
    bool Contains(object? item);
}
