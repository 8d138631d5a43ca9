/*
 * Keeps one list of error entries: AddError and RemoveError change a single observable collection,
 * and Errors hands out that same collection as a read-only view.
 */
using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.Services;

namespace PelteRa.ViewModels.Services.Errors;

/// <summary>
/// Default implementation of an error collector.
/// </summary>
internal class ErrorCollector : AutoRegisteredGlobalService<IErrorCollector>, IErrorCollector
{
    /// <inheritdoc />
    public IObservableReadOnlyCollection<IErrorInfo> Errors => m_errors;

    /// <inheritdoc />
    public void AddError(IErrorInfo errorInfo) => m_errors.Add(errorInfo);

    /// <inheritdoc />
    public void RemoveError(IErrorInfo errorInfo) => m_errors.Remove(errorInfo);

    #region Implementation

    /// <summary>
    /// The only store behind all three members; being readonly, Errors always returns this same
    /// instance.
    /// </summary>
    private readonly ObservableCollection<IErrorInfo> m_errors = new();

    #endregion Implementation
}
