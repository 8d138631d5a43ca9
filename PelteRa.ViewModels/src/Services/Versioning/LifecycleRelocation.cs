using System;

using PelteRa.Assessment.Core.Versioning;
using PelteRa.Services.Git;
using PelteRa.Services.Governance;
using PelteRa.ViewModels.ToolPanes.Projects;

namespace PelteRa.ViewModels.Services.Versioning;

/// <summary>
/// Keeps every asset's lifecycle and quality signatures following the document when it moves, so a rename is
/// not recorded as a new document with no history.
/// </summary>
/// <remarks>
/// <para>Signatures are keyed by path, so without this the old path keeps answering <i>effective</i> while the
/// new one answers <i>never approved</i>.</para>
/// <para>The project's own path comes from the tree
/// (<see cref="ProjectItemVM.RelativePath"/>): it is the durable identity, where the absolute path is not.
/// Outside a tracked project it is a quiet no-op, and moving a file must never fail because recording
/// the move did — a move that already succeeded should stay a move.</para>
/// </remarks>
internal static class LifecycleRelocation
{
    /// <summary>
    /// Records that <paramref name="item"/> now lives where it lives, carrying its signatures to the new path.
    /// Assumes <paramref name="item"/> is already at its new path.
    /// </summary>
    public static void AfterMove(ProjectItemVM item, string oldProjectRelativePath, string newProjectRelativePath)
    {
        // An ordinal comparison, so a case-only rename is still treated as a move and relocated.
        if (string.Equals(oldProjectRelativePath, newProjectRelativePath, StringComparison.Ordinal))
            return;

        try
        {
            // Walks up to the nearest repository containing the item.
            var repo = new GitService().DiscoverRepositoryRoot(item.FullPath);
            // Not inside a repository means nothing is tracked, so there is nothing to carry.
            if (repo is null)
                return;

            var lifecycle = new DocumentLifecycleService(null, null, null);

            // Containers relocate every signature beneath the folder; a single file relocates only
            // its own path.
            if (item is ProjectItemContainerVM)
                lifecycle.RelocateFolder(repo, oldProjectRelativePath, newProjectRelativePath);
            else
                lifecycle.Relocate(repo, oldProjectRelativePath, newProjectRelativePath);
        }
        catch (Exception)
        {
            // The move itself has already succeeded. Worst case is history left under the old path.
        }
    }
}
