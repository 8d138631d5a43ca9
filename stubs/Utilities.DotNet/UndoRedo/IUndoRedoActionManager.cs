// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

namespace Utilities.DotNet.UndoRedo;

/// <summary>
/// Handler of <see cref="IUndoRedoActionManager.UndoRedoStateChanged"/>.
/// </summary>
public delegate void UndoRedoStateChangedEventHandler(IUndoRedoActionManager manager);

/// <summary>
/// Keeps the history of done actions so they can be undone and redone.
/// </summary>
public interface IUndoRedoActionManager
{
    /// <summary>
    /// Raised when the history changes.
    /// </summary>
    event UndoRedoStateChangedEventHandler? UndoRedoStateChanged;

    /// <summary>
    /// The action that <see cref="Undo"/> would undo, or null.
    /// </summary>
    IUndoRedoAction? UndoAction { get; }

    /// <summary>
    /// The action that <see cref="Redo"/> would do again, or null.
    /// </summary>
    IUndoRedoAction? RedoAction { get; }

    /// <summary>
    /// Adds an action that has already been done to the history.
    /// </summary>
    /// <returns>Whether the action was merged into the previous one.</returns>
    bool Register(IUndoRedoAction action);

    /// <summary>
    /// Does an action and adds it to the history.
    /// </summary>
    /// <returns>Whether the action was merged into the previous one.</returns>
    bool RegisterAndDo(IUndoRedoAction action);

    /// <summary>
    /// Undoes the last done action.
    /// </summary>
    void Undo();

    /// <summary>
    /// Does again the last undone action.
    /// </summary>
    void Redo();
}
