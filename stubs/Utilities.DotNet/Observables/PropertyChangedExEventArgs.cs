// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

using System.ComponentModel;

namespace Utilities.DotNet.Observables;

/// <summary>
/// Arguments of <see cref="INotifyPropertyChangedEx.PropertyChangedEx"/>, with untyped values.
/// </summary>
public interface IPropertyChangedExEventArgs
{
    /// <summary>
    /// Name of the changed property.
    /// </summary>
    string? PropertyName { get; }

    /// <summary>
    /// Value before the change.
    /// </summary>
    object? OldValue { get; }

    /// <summary>
    /// Value after the change.
    /// </summary>
    object? NewValue { get; }
}

/// <summary>
/// Arguments of <see cref="INotifyPropertyChangedEx.PropertyChangedEx"/> for a property of type
/// <typeparamref name="T"/>.
/// </summary>
public class PropertyChangedExEventArgs<T> : PropertyChangedEventArgs, IPropertyChangedExEventArgs
{
    public PropertyChangedExEventArgs(string? propertyName, T oldValue, T newValue) : base(propertyName)
    {
        OldValue = oldValue;
        NewValue = newValue;
    }

    /// <summary>
    /// Value before the change.
    /// </summary>
    public T OldValue { get; }

    /// <summary>
    /// Value after the change.
    /// </summary>
    public T NewValue { get; }

    object? IPropertyChangedExEventArgs.OldValue => OldValue;

    object? IPropertyChangedExEventArgs.NewValue => NewValue;
}
