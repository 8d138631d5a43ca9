// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

namespace Utilities.DotNet.UndoRedo;

/// <summary>
/// Base of an action that can merge with actions registered shortly after it.
/// </summary>
public abstract class UndoRedoMergeableAction : IUndoRedoAction
{
    /// <summary>
    /// When the action was created, or when the last action merged into it was created.
    /// </summary>
    public DateTime Time { get; protected set; } = DateTime.UtcNow;

    public abstract string Description { get; }

    public abstract void Do();

    public abstract void Undo();

    public abstract bool TryMerge(IUndoRedoAction newAction);

    /// <summary>
    /// Longest time between this action and a later one for them to merge.
    /// </summary>
    protected abstract TimeSpan MaxMergeTimeDiff { get; }

    /// <summary>
    /// Whether <paramref name="newAction"/> was created late enough after this action, but no later
    /// than <see cref="MaxMergeTimeDiff"/>, to merge into it.
    /// </summary>
    protected bool CanMerge(UndoRedoMergeableAction newAction)
    {
        TimeSpan difference = newAction.Time - Time;
        return difference >= TimeSpan.Zero && difference <= MaxMergeTimeDiff;
    }
}
