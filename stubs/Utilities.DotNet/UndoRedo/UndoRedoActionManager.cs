// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

namespace Utilities.DotNet.UndoRedo;

/// <summary>
/// History of done and undone actions, holding at most a given number of done actions. Registering
/// an action drops the undone ones. Actions registered while an action is being undone or redone are
/// ignored, since they are side effects of that action. Disposing it releases the actions it still holds.
/// </summary>
public class UndoRedoActionManager : IUndoRedoActionManager, IDisposable
{
    /// <summary>
    /// Creates a manager that keeps at most <paramref name="maxUndoActions"/> done actions.
    /// </summary>
    public UndoRedoActionManager(uint maxUndoActions)
    {
        m_maxUndoActions = maxUndoActions;
    }

    public event UndoRedoStateChangedEventHandler? UndoRedoStateChanged;

    public IUndoRedoAction? UndoAction => m_undoActions.Last?.Value;

    public IUndoRedoAction? RedoAction => m_redoActions.Count > 0 ? m_redoActions.Peek() : null;

    public bool Register(IUndoRedoAction action)
    {
        if (m_isExecuting)
        {
            return false;
        }

        while (m_redoActions.Count > 0)
        {
            Release(m_redoActions.Pop(), false);
        }

        bool merged = m_undoActions.Last?.Value.TryMerge(action) ?? false;
        if (merged)
        {
            Release(action, true);
        }
        else
        {
            m_undoActions.AddLast(action);
            while ((uint)m_undoActions.Count > m_maxUndoActions)
            {
                IUndoRedoAction oldest = m_undoActions.First!.Value;
                m_undoActions.RemoveFirst();
                Release(oldest, true);
            }
        }

        UndoRedoStateChanged?.Invoke(this);
        return merged;
    }

    public bool RegisterAndDo(IUndoRedoAction action)
    {
        Execute(action.Do);
        return Register(action);
    }

    public void Undo()
    {
        IUndoRedoAction action = m_undoActions.Last?.Value ?? throw new InvalidOperationException("There is no action to undo");
        Execute(action.Undo);
        m_undoActions.RemoveLast();
        m_redoActions.Push(action);
        UndoRedoStateChanged?.Invoke(this);
    }

    public void Redo()
    {
        IUndoRedoAction action = m_redoActions.Count > 0 ? m_redoActions.Peek() : throw new InvalidOperationException("There is no action to redo");
        Execute(action.Do);
        m_redoActions.Pop();
        m_undoActions.AddLast(action);
        UndoRedoStateChanged?.Invoke(this);
    }

    /// <summary>
    /// Releases the actions still held, as <see cref="Register"/> releases those it drops, and
    /// empties the history.
    /// </summary>
    public void Dispose()
    {
        while (m_redoActions.Count > 0)
        {
            Release(m_redoActions.Pop(), false);
        }

        while (m_undoActions.Count > 0)
        {
            IUndoRedoAction oldest = m_undoActions.First!.Value;
            m_undoActions.RemoveFirst();
            Release(oldest, true);
        }
    }

    private void Execute(Action step)
    {
        bool wasExecuting = m_isExecuting;
        m_isExecuting = true;
        try
        {
            step();
        }
        finally
        {
            m_isExecuting = wasExecuting;
        }
    }

    private static void Release(IUndoRedoAction action, bool done)
    {
        (action as IReleaseNotifiedUndoRedoAction)?.OnReleased(done);
    }

    private readonly uint m_maxUndoActions;
    private readonly LinkedList<IUndoRedoAction> m_undoActions = new();
    private readonly Stack<IUndoRedoAction> m_redoActions = new();
    private bool m_isExecuting;
}
