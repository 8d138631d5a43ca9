using PelteRa.Models.Issues;
using Utilities.DotNet;

namespace PelteRa.ViewModels.Services.Errors;

/// <summary>
/// Base class of error information objects.
/// </summary>
internal abstract class ErrorInfoBase : DisposableObject, IErrorInfo
{
    /// <summary>
    /// Class constructor.
    /// </summary>
    /// <param name="type">Error type.</param>
    /// <param name="description">Error description.</param>
    /// <param name="goToError">Method to go to the error.</param>
    /// <param name="detailedInfo">Detailed info about the error.</param>
    /// <param name="tag">Optional tag of the error.</param>
    private protected ErrorInfoBase(EIssueSeverity type, string description, Action goToError, string detailedInfo, object? tag)
    {
        Description = description;
        DetailedInfo = detailedInfo;
        Severity = type;
        // The navigation callback is stored as given and run on every GoToError call.
        m_goToError = goToError;
        Tag = tag;
    }

    /// <inheritdoc />
    public abstract IErrorSource Source { get; }

    /// <inheritdoc />
    public string Description { get; }

    /// <inheritdoc />
    public string? DetailedInfo { get; }

    /// <inheritdoc />
    public EIssueSeverity Severity { get; }

    /// <inheritdoc />
    public object? Tag { get; }

    /// <inheritdoc />
    public void GoToError() => m_goToError();

    /// <inheritdoc />
    protected override string TraceInfo => "Source: " + (Source?.WorkspacePath ?? "null") + ", " + base.TraceInfo;

    #region Implementation

    private readonly Action m_goToError;

    #endregion Implementation
}
