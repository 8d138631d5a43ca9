// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

namespace Utilities.DotNet.UndoRedo;

/// <summary>
/// Action that can be undone and done again.
/// </summary>
public interface IUndoRedoAction
{
    /// <summary>
    /// Text describing the action to the user.
    /// </summary>
    string Description { get; }

    /// <summary>
    /// Does (or does again) the action.
    /// </summary>
    void Do();

    /// <summary>
    /// Undoes the action.
    /// </summary>
    void Undo();

    /// <summary>
    /// Tries to merge <paramref name="action"/>, registered just after this one, into this one, so
    /// that both are undone in one step. By default actions do not merge.
    /// </summary>
    /// <returns>Whether <paramref name="action"/> was merged.</returns>
    bool TryMerge(IUndoRedoAction action) => false;
}

/// <summary>
/// Action that is told when the action manager lets it go.
/// </summary>
public interface IReleaseNotifiedUndoRedoAction : IUndoRedoAction
{
    /// <summary>
    /// Called when the action leaves the history for good; <paramref name="done"/> tells whether it
    /// was in the done state then.
    /// </summary>
    void OnReleased(bool done);
}
