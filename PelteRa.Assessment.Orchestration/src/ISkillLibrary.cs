namespace PelteRa.Assessment.Orchestration;

/// <summary>
/// Looks skill content up by id.
/// </summary>
public interface ISkillLibrary
{
    /// <summary>Returns the skill content, or <c>null</c> when absent.</summary>
    string? TryGet(string skillId);

    /// <summary>Ids of the available skills.</summary>
    IReadOnlyCollection<string> AvailableIds { get; }
}
