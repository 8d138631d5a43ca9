// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

using System.ComponentModel;

namespace Utilities.DotNet.Observables;

/// <summary>
/// Handler of <see cref="INotifyPropertyChangedEx.PropertyChangedEx"/>.
/// </summary>
public delegate void PropertyChangedExEventHandler(object? sender, IPropertyChangedExEventArgs e);

/// <summary>
/// Notifies property changes, also together with the old and new values.
/// </summary>
public interface INotifyPropertyChangedEx : INotifyPropertyChanged
{
    /// <summary>
    /// Raised after a property has changed.
    /// </summary>
    event PropertyChangedExEventHandler? PropertyChangedEx;
}
