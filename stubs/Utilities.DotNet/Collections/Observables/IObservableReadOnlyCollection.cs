// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

using System.Collections.Specialized;
using System.ComponentModel;

namespace Utilities.DotNet.Collections.Observables;

/// <summary>
/// Read-only collection that notifies changes of its contents. Covariant, so a collection of a
/// derived type can be exposed as a collection of its base type.
/// </summary>
public interface IObservableReadOnlyCollection<out T> : IReadOnlyCollectionEx<T>, INotifyCollectionChanged, INotifyPropertyChanged
{
}
