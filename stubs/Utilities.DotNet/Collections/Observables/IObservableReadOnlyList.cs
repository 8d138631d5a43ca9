// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

namespace Utilities.DotNet.Collections.Observables;

/// <summary>
/// Read-only list that notifies changes of its contents. Covariant like
/// <see cref="IObservableReadOnlyCollection{T}"/>.
/// </summary>
public interface IObservableReadOnlyList<out T> : IReadOnlyListEx<T>, IObservableReadOnlyCollection<T>
{
}
