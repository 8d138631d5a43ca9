/*
 * Records one undoable state change for a target, applied through a state setter: Do writes the
 * new state and Undo writes back the old one. A later edit of the same target through an equal
 * setter can merge in, keeping this action's old state but taking the later new state and time, so
 * one undo reverts the whole run.
 */
using System;
using System.Collections.Generic;
using Utilities.DotNet.UndoRedo;

namespace PelteRa.Actions.Generic;

public class UpdateStateAction<T> : UndoRedoMergeableAction
{
    static readonly TimeSpan MAX_MERGE_TIME_DIFF = TimeSpan.FromSeconds(1);
    const string DEFAULT_DESCRIPTION = "Edit text";
    readonly IStateSetter<T> m_stateSetter;
    readonly object m_targetId;
    readonly T m_oldState;
    T m_newState;
    public override string Description { get; }
    
    public UpdateStateAction(
		IStateSetter<T> stateSetter,
		object targetId,
		T oldState,
		T newState,
		string description)
    {
        m_stateSetter = stateSetter;
        m_targetId = targetId;
        m_oldState = oldState;
        m_newState = newState;
        Description = description ?? DEFAULT_DESCRIPTION;
    }
    public override void Do() => m_stateSetter.SetState(m_targetId, m_newState);
    public override void Undo() => m_stateSetter.SetState(m_targetId, m_oldState);
    public override bool TryMerge(IUndoRedoAction newAction)
    {
        if (newAction is UpdateStateAction<T> newUpdateAction &&
            m_stateSetter.Equals(newUpdateAction.m_stateSetter) &&
            m_targetId == newUpdateAction.m_targetId &&
            CanMerge(newUpdateAction) &&
            !EqualityComparer<T>.Default.Equals(m_oldState, newUpdateAction.m_newState))
        {
            m_newState = newUpdateAction.m_newState;
            Time = newUpdateAction.Time;
            return true;
        }
        return false;
    }
    protected override TimeSpan MaxMergeTimeDiff => MAX_MERGE_TIME_DIFF;
}
