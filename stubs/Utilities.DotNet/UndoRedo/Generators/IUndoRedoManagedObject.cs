// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

using System.ComponentModel;

namespace Utilities.DotNet.UndoRedo.Generators;

/// <summary>
/// Object whose property changes are recorded as undoable actions by
/// <see cref="ManagedObjectActionGenerator"/>.
/// </summary>
public interface IUndoRedoManagedObject : INotifyPropertyChanged
{
    /// <summary>
    /// Manager where the actions are registered; while null, changes are not recorded.
    /// </summary>
    IUndoRedoActionManager? ActionManager { get; }

    /// <summary>
    /// Gets or sets the value of the property named <paramref name="propertyName"/>.
    /// </summary>
    object? this[string propertyName] { get; set; }
}
