using System.IO;
using System.Xml.Linq;

namespace PelteRa.ViewModels.Services.JumpLists.Implementation;

/// <summary>
/// The recent-projects list as one XML file in the PelteRa application-data folder.
/// </summary>
internal static class RecentProjectsStore
{
    private const string APP_DATA_SUBDIRECTORY_NAME = "PelteRa";

    private const string FILE_NAME = "RecentProjects.settings";

    private const string ROOT_ELEMENT_NAME = "RecentProjects";

    private const string PROJECT_ELEMENT_NAME = "Project";

    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), APP_DATA_SUBDIRECTORY_NAME, FILE_NAME);

    /// <returns>The list in stored order; empty when the file is missing or unreadable.</returns>
    /// <remarks>
    /// Deliberately no File.Exists filtering here: missing files are filtered where the list
    /// is displayed.
    /// </remarks>
    public static IReadOnlyList<string> Load(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return [];
            }

            // Stored entries are normalized on load too, so a hand-edited file still yields at
            // most ten unique paths.
            return Normalize(XDocument.Load(path).Element(ROOT_ELEMENT_NAME)?.Elements(PROJECT_ELEMENT_NAME).Select(e => e.Value) ?? []);
        }
        catch (Exception)
        {
            // A corrupt settings file must never block opening.
            return [];
        }
    }

    /// <returns>The normalized list that was written, and therefore what the caller's other sinks should publish.</returns>
    public static IReadOnlyList<string> Save(string path, IEnumerable<string> recentProjects)
    {
        var list = Normalize(recentProjects);
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        new XDocument(new XElement(ROOT_ELEMENT_NAME,
            list.Select(p => new XElement(PROJECT_ELEMENT_NAME, p)))).Save(path);

        return list;
    }

    /// <summary>
    /// The new path goes first, so an existing entry for it is dropped as a later repeat and it
    /// moves to the top; the oldest entry falls off past ten.
    /// </summary>
    public static IReadOnlyList<string> Push(IEnumerable<string> recentProjects, string path) => Normalize(new[] { path }.Concat(recentProjects));

    /// <summary>
    /// Trims the paths, drops empty ones and later repeats (compared case-insensitively, by
    /// exact string), and keeps at most ten entries.
    /// </summary>
    private static IReadOnlyList<string> Normalize(IEnumerable<string> paths)
    {
        var normalized = new List<string>();
        foreach (var raw in paths)
        {
            var path = raw?.Trim() ?? string.Empty;
            // Paths differing only in case count as repeats, but "C:\a\..\b" and "C:\b" do not.
            if (path.Length == 0 || normalized.Any(existing => string.Equals(existing, path, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            normalized.Add(path);
            if (normalized.Count == IJumpListManager.MAX_RECENT_PROJECTS)
            {
                break;
            }
        }

        return normalized;
    }
}
