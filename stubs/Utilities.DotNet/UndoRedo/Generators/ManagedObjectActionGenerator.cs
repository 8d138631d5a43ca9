// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

using System.ComponentModel;

namespace Utilities.DotNet.UndoRedo.Generators;

/// <summary>
/// Watches one property of a managed object and registers an undoable action with the object's
/// action manager each time the property changes. Undoing the action sets the old value back through
/// the object's indexer; redoing sets the new one.
/// </summary>
public sealed class ManagedObjectActionGenerator : IDisposable
{
    /// <summary>
    /// Starts watching <paramref name="propertyName"/> of <paramref name="managedObject"/>.
    /// </summary>
    /// <param name="descriptionGenerator">Gives the description of an action from the old and new values.</param>
    public ManagedObjectActionGenerator(IUndoRedoManagedObject managedObject, string propertyName,
                                        Func<(object? OldValue, object? NewValue), string> descriptionGenerator)
    {
        m_managedObject = managedObject;
        m_propertyName = propertyName;
        m_descriptionGenerator = descriptionGenerator;
        m_currentValue = managedObject[propertyName];
        m_managedObject.PropertyChanged += OnPropertyChangedEvent;
    }

    public void Dispose()
    {
        m_managedObject.PropertyChanged -= OnPropertyChangedEvent;
    }

    private void OnPropertyChangedEvent(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != m_propertyName)
        {
            return;
        }

        object? oldValue = m_currentValue;
        object? newValue = m_managedObject[m_propertyName];
        m_currentValue = newValue;

        if (m_isApplying || Equals(oldValue, newValue))
        {
            return;
        }

        m_managedObject.ActionManager?.Register(new PropertyChangeAction(this, oldValue, newValue, m_descriptionGenerator((oldValue, newValue))));
    }

    private void Apply(object? value)
    {
        m_isApplying = true;
        try
        {
            m_managedObject[m_propertyName] = value;
            m_currentValue = m_managedObject[m_propertyName];
        }
        finally
        {
            m_isApplying = false;
        }
    }

    private sealed class PropertyChangeAction(ManagedObjectActionGenerator generator, object? oldValue, object? newValue, string description) : IUndoRedoAction
    {
        public string Description { get; } = description;

        public void Do() => generator.Apply(newValue);

        public void Undo() => generator.Apply(oldValue);
    }

    private readonly IUndoRedoManagedObject m_managedObject;
    private readonly string m_propertyName;
    private readonly Func<(object? OldValue, object? NewValue), string> m_descriptionGenerator;
    private object? m_currentValue;
    private bool m_isApplying;
}
