namespace PelteRa.Actions.Generic;

/// <summary>
/// Contravariant in T, so a setter for a base state type also serves derived states.
/// </summary>
public interface IStateSetter<in T>
{
    // Reapply the whole State instance to the target
    void SetState(object targetId, T stateInfo);
}
