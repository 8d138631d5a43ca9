// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.


namespace Utilities.DotNet.Collections.Observables;

/// <summary>
/// List that notifies changes of its contents.
/// </summary>
public interface IObservableList<T> : IListEx<T>, IObservableReadOnlyList<T>
{
}
