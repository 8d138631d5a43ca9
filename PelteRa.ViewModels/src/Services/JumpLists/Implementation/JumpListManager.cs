using System.IO;
using System.Windows;
using System.Windows.Shell;
using Utilities.DotNet.Services;

namespace PelteRa.ViewModels.Services.JumpLists.Implementation;

/// <summary>
/// Windows Jump List (taskbar right-click) for recent projects, backed by the persisted
/// recent-projects store.
/// </summary>
internal sealed class JumpListManager : AutoRegisteredGlobalService<IJumpListManager>, IJumpListManager
{
    private const string RECENT_CATEGORY = "Recent projects";

    public void SetRecentProjects(IReadOnlyList<string> recentProjects)
    {
        IReadOnlyList<string> persisted;
        try
        {
            // Normalize once at the persistence boundary and publish the stored list.
            persisted = RecentProjectsStore.Save(RecentProjectsStore.DefaultPath, recentProjects);
        }
        catch (Exception)
        {
            // Persistence is best-effort; the jump list still updates this session.
            persisted = recentProjects;
        }

        ApplyJumpList(persisted);
    }

    /// <remarks>
    /// This manager's own persisted record, not a read-back of the shell's jump list.
    /// </remarks>
    public IReadOnlyList<string> GetRecentProjects() => RecentProjectsStore.Load(RecentProjectsStore.DefaultPath);

    public JumpListManager()
    {
        // Reconcile the jump list with the persisted list at startup.
        ApplyJumpList(this.GetRecentProjects());
    }

    private void ApplyJumpList(IReadOnlyList<string> recentProjects)
    {
        try
        {
            // Without a running WPF application there is nothing to attach a jump list to, for
            // example in tests.
            if (Application.Current is null)
            {
                return;
            }

            // Adopt the application's jump list if one is set, otherwise start a new one.
            var jumpList = JumpList.GetJumpList(Application.Current) ?? new JumpList { ShowRecentCategory = false };
            // Clearing first makes the list mirror the supplied projects exactly rather than
            // accumulate.
            jumpList.JumpItems.Clear();

            // Projects that no longer exist on disk are left out.
            foreach (var projectPath in recentProjects.Where(File.Exists))
            {
                jumpList.JumpItems.Add(new JumpPath { Path = projectPath, CustomCategory = RECENT_CATEGORY });
            }

            JumpList.SetJumpList(Application.Current, jumpList);
            jumpList.Apply();
        }
        catch (Exception)
        {
            // Jump list is a convenience surface; a shell registration failure must never
            // block the caller.
        }
    }
}
