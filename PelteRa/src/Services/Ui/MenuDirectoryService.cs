/*
 * Finds the main window's Menu by walking the visual tree and turns its MenuItem headers into
 * paths joined with ' > ', which callers use to list, highlight or invoke entries. Each public
 * method runs its body through OnUiThread. FindChain resolves a typed path level by level into the
 * MenuItems from the top menu down to the target, and both HighlightMenuItem and InvokeMenuItem
 * start from that chain. MenuSafetyRules.BlockReason marks entries that may only be highlighted,
 * and InvokeMenuItem highlights such entries instead of running them.
 */
using System.Collections;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using PelteRa.ViewModels.Services.Ui;
using Utilities.DotNet.Services;

namespace PelteRa.Services.Ui;

/// <summary>
/// The application's own menu, seen as a tree of <see cref="MenuItem"/>s and operated the way a user
/// would — by finding an entry and invoking it — but without anyone reading the screen.
///
/// Every method captures the menu and acts on it from inside the dispatcher: the <see cref="MenuItem"/>
/// objects belong to the UI thread, so reading them off-thread can race the UI and writing off-thread
/// cannot work at all.
/// </summary>
internal sealed class MenuDirectoryService : AutoRegisteredGlobalService<IMenuDirectory>, IMenuDirectory
{
    public string DescribeMenus() => OnUiThread(() =>
    {
        var rows = new StringBuilder();

        foreach (var (path, item) in Walk())
        {
            // Only leaves are listed, because a submenu's path already appears as the prefix of
            // its children's rows.
            if (item.HasItems) continue;

            rows.Append(path);

            // The disabled marker is checked before the safety rule, so a leaf carries at most one
            // marker.
            if (!item.IsEnabled)
            {
                rows.Append("  [disabled right now]");
            }
            else if (MenuSafetyRules.BlockReason(path) != null)
            {
                rows.Append("  [highlight only]");
            }

            rows.AppendLine();
        }

        // TrimEnd drops the last newline, and when there is no main menu the walk yields nothing,
        // so the result is an empty string.
        return rows.ToString().TrimEnd();
    });

    public string HighlightMenuItem(string path) => OnUiThread(() =>
    {
        var (chain, problem) = FindChain(path);
        if (chain == null) return problem;

        // Every item except the last is an ancestor, and opening each one from the top down makes
        // the target visible.
        foreach (var ancestor in chain.Take(chain.Count - 1))
        {
            ancestor.IsSubmenuOpen = true;
        }

        var target = chain[^1];
        // The old brush is kept so the timer can put it back, even when it is null.
        var original = target.Background;

        target.Background = new SolidColorBrush(Color.FromArgb(255, 255, 224, 102));

        // The timer is created on the dispatcher thread, so its Tick runs there too; the method
        // returns at once while the highlight stays up for 2.8 seconds.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.8) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            target.Background = original;

            foreach (var ancestor in chain.Take(chain.Count - 1))
            {
                ancestor.IsSubmenuOpen = false;
            }
        };
        timer.Start();

        return $"Highlighted '{CleanPath(path)}' for the user.";
    });

    public string InvokeMenuItem(string path) => OnUiThread(() =>
    {
        var (chain, problem) = FindChain(path);
        if (chain == null) return problem;

        var target = chain[^1];
        var cleanPath = CleanPath(path);
        // The rule is checked against the resolved headers, not the typed path, so an abbreviated
        // path is judged by the entry it actually reached.
        var blocked = MenuSafetyRules.BlockReason(string.Join(" > ", chain.Select(HeaderText)));
        if (blocked != null)
        {
            // HighlightMenuItem goes through OnUiThread again, which runs the work inline because
            // CheckAccess already succeeds here.
            return $"'{cleanPath}' was not invoked: {blocked}. It was highlighted instead. {HighlightMenuItem(path)}";
        }

        if (!target.IsEnabled)
        {
            return $"'{cleanPath}' is disabled right now (its preconditions are not met).";
        }

        // A submenu has nothing to run, so it is shown instead.
        if (target.HasItems)
        {
            return HighlightMenuItem(path);
        }

        if (target.Command is { } command)
        {
            if (!command.CanExecute(target.CommandParameter))
            {
                return $"'{cleanPath}' cannot run right now (its preconditions are not met).";
            }

            command.Execute(target.CommandParameter);
            return $"Invoked '{cleanPath}'.";
        }

        // An item without a command is driven through its Click handlers by the routed Click
        // event.
        target.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        return $"Clicked '{cleanPath}'.";
    });

    private static Menu? MainMenu()
    {
        return Application.Current?.MainWindow is { } window ? FindMenu(window) : null;
    }

    private static Menu? FindMenu(DependencyObject node)
    {
        if (node is Menu menu) return menu;

        var children = VisualTreeHelper.GetChildrenCount(node);
        for (var i = 0; i < children; i++)
        {
            if (FindMenu(VisualTreeHelper.GetChild(node, i)) is { } found) return found;
        }

        return null;
    }

    private static IEnumerable<(string Path, MenuItem Item)> Walk()
    {
        var menu = MainMenu();
        if (menu == null) yield break;

        foreach (var child in menu.Items)
        {
            if (child is not MenuItem item) continue;

            foreach (var found in WalkItem(item, HeaderText(item)))
            {
                yield return found;
            }
        }
    }

    private static IEnumerable<(string Path, MenuItem Item)> WalkItem(MenuItem item, string path)
    {
        yield return (path, item);

        foreach (var child in item.Items)
        {
            if (child is not MenuItem sub) continue;

            var header = HeaderText(sub);
            // An item whose header is not a string comes out empty here and is skipped together
            // with its whole subtree.
            if (header.Length == 0) continue;

            foreach (var found in WalkItem(sub, $"{path} > {header}"))
            {
                yield return found;
            }
        }
    }

    private static string HeaderText(MenuItem item) => (item.Header as string ?? string.Empty).Replace("_", "").Trim();

    private (List<MenuItem>? Chain, string Reason) FindChain(string path)
    {
        var menu = MainMenu();
        if (menu == null) return (null, "The application menu is not available.");

        var parts = path.Split('>').Select(Normalize).Where(p => p.Length > 0).ToArray();
        if (parts.Length == 0) return (null, "Give the menu path as 'Menu > Entry'.");

        var chain = new List<MenuItem>();
        IEnumerable<MenuItem> level = menu.Items.OfType<MenuItem>();

        foreach (var part in parts)
        {
            // An exact match is tried first, then a prefix match. For the path 'file > sav',
            // 'File' matches exactly, and then the first child whose normalized header starts with
            // 'sav', such as 'Save As...', is taken.
            var found = level.FirstOrDefault(m => Normalize(HeaderText(m)) == part)
                ?? level.FirstOrDefault(m => Normalize(HeaderText(m)).StartsWith(part));

            if (found == null) return (null, $"No menu entry matches '{path}'. Use the exact paths from the menu catalog.");

            chain.Add(found);
            level = found.Items.OfType<MenuItem>();
        }

        return (chain, null!);
    }

    /// <summary>
    /// For example, '_Save As...' becomes 'save as'.
    /// </summary>
    private static string Normalize(string text) => text.Replace("_", "").Replace("…", "").Replace("...", "").Trim().ToLowerInvariant();

    private static string CleanPath(string path) => string.Join(" > ", path.Split('>').Select(p => p.Trim()).Where(p => p.Length > 0));

    private static string OnUiThread(Func<string> action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // When there is no Application, the action runs on the caller's thread.
        return dispatcher == null || dispatcher.CheckAccess() ? action() : dispatcher.Invoke(action);
    }
}
