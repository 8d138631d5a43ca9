using PelteRa.ViewModels.ToolPanes.Projects;

namespace PelteRa.ViewModels.Services.Clipboard;

/// <summary>
/// Application-wide in-memory clipboard holding a single project item to copy or move
/// between folders. A copy cannot simply <c>Clone()</c> the model: cloning reuses the
/// source model's <c>GlobalId</c> and renames, which breaks the assumption that the
/// global identifier identifies an item globally.
/// </summary>
public interface IProjectItemClipboard
{
    /// <summary>
    /// Raised when the held item or the cut flag changes.
    /// </summary>
    event EventHandler? Changed;

    /// <summary>
    /// Null when nothing is held.
    /// </summary>
    ProjectItemVM? Item { get; }

    /// <summary>
    /// True when the last clipboard operation was a cut — the next paste is then
    /// a move (the original TreeView subtree is relocated in place, keeping
    /// expanded state, selection and a single undo entry).
    /// </summary>
    bool IsCut { get; }

    /// <summary>
    /// One call sets both the item and the cut flag, so a copy replaces an earlier cut.
    /// </summary>
    void Set(ProjectItemVM item, bool isCut);

    /// <summary>
    /// Called right after a paste: a cut clipboard downgrades to copy semantics
    /// (the move was a one-shot) while the content stays available for re-paste.
    /// </summary>
    void MarkAsCopied();

    /// <summary>
    /// Releases the held item so it is no longer referenced.
    /// </summary>
    void Clear();
}
