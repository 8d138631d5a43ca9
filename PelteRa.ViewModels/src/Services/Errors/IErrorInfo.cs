using System.ComponentModel;
using PelteRa.Models.Issues;

namespace PelteRa.ViewModels.Services.Errors;

/// <summary>
/// Identifies the source of an error.
/// </summary>
public interface IErrorSource : INotifyPropertyChanged
{
    // The workspace might have been recently closed. In such a case, the error shall be removed.
    // This property might dynamically change when an error is moved from one workspace to another one.
    string WorkspaceName { get; }

    // Absolute path of the containing workspace.
    // This property might dynamically change when an error is moved from one workspace to another one.
    string WorkspacePath { get; }
}

/// <summary>
/// View model service providing information for an error in the model
/// </summary>
public interface IErrorInfo : IDisposable
{
    // Error description
    string Description { get; }

    // Additional detailed information
    string DetailedInfo { get; }

    // Location info of the error
    IErrorSource Source { get; }

    // Severity
    EIssueSeverity Severity { get; }

    // Associated model object
    object Tag { get; }

    // Navigate to the error source
    void GoToError();
}
