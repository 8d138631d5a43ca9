// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

using System.Runtime.CompilerServices;

namespace Utilities.DotNet.Observables;

/// <summary>
/// Observable disposable object that also raises <see cref="PropertyChangedEx"/>, carrying the old and
/// new values of a changed property.
/// </summary>
public abstract class ObservableDisposableObjectEx : ObservableDisposableObject, INotifyPropertyChangedEx
{
    public event PropertyChangedExEventHandler? PropertyChangedEx;

    /// <summary>
    /// Raises <see cref="ObservableObject.PropertyChanged"/> and <see cref="PropertyChangedEx"/> for
    /// <paramref name="propertyName"/>.
    /// </summary>
    protected void OnPropertyChanged<T>(T oldValue, T newValue, [CallerMemberName] string? propertyName = null)
    {
        OnPropertyChanged(propertyName);
        PropertyChangedEx?.Invoke(this, new PropertyChangedExEventArgs<T>(propertyName, oldValue, newValue));
    }

    /// <summary>
    /// Sets <paramref name="field"/> to <paramref name="value"/> and raises both change events when the
    /// value changes.
    /// </summary>
    protected override bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        T oldValue = field;
        field = value;
        OnPropertyChanged(oldValue, value, propertyName);
        return true;
    }
}
