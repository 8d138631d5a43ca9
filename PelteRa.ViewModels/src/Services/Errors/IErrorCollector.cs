using Utilities.DotNet.Collections.Observables;

namespace PelteRa.ViewModels.Services.Errors;

/// <summary>
/// View model service giving access for adding, removing errors, and monitoring them.
/// </summary>
public interface IErrorCollector
{
    // List reflecting the current set of all alive errors
    IObservableReadOnlyCollection<IErrorInfo> Errors { get; }

    // To be called by error sources whenever an error is added or removed
    void AddError(IErrorInfo errorInfo);

    /// <summary>
    /// Pass the same instance given to AddError so the collection can find it.
    /// </summary>
    void RemoveError(IErrorInfo errorInfo);
}
