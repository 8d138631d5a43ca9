namespace PelteRa.ViewModels.Services.Ui;

/// <summary>
/// Exposes the client's visible menus plus the effect of selecting them, as text,
/// so the automated tests can navigate the menu bar with moves one level at a
/// time instead of clicks. Description takes a menu path — top-level item names
/// separated by '/', e.g. "File/Open/Documents in Repository" — and reports the
/// page of top-level headers, the submenu one step below that path, or the effect
/// of selecting the final item (a dialog title, or 'focused &lt;view&gt;').
/// HighlightMenuItem keeps the submenu open for the last item without selecting it.
/// InvokeMenuItem selects the final item, running its effect. A failure is
/// reported as an 'ERR: ...' string.
/// </summary>
public interface IMenuDirectory
{
    /// <summary>
    /// Takes no path and lists the top-level headers.
    /// </summary>
    string DescribeMenus();

    /// <summary>
    /// Leaves the menu open without running anything, so tests can inspect a step before committing
    /// to it.
    /// </summary>
    string HighlightMenuItem(string path);

    /// <summary>
    /// Unlike HighlightMenuItem, this runs the item's effect, so it belongs on the final step only.
    /// </summary>
    string InvokeMenuItem(string path);
}
