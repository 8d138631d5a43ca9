namespace PelteRa.ViewModels.Services.JumpLists;

/// <summary>
/// Service for managing the Windows taskbar jump list (recent projects, quick actions).
/// </summary>
public interface IJumpListManager
{
    /// <summary>Maximum number of recent projects to show in the jump list.</summary>
    const int MAX_RECENT_PROJECTS = 10;

    /// <summary>
    /// Replaces the jump list's recent-project entries with the given list.
    /// Stale entries for projects no longer in the workspace are cleared.
    /// </summary>
    void SetRecentProjects(IReadOnlyList<string> recentProjects);

    /// <summary>
    /// Returns the project paths currently tracked in the jump list.
    /// </summary>
    IReadOnlyList<string> GetRecentProjects();
}
