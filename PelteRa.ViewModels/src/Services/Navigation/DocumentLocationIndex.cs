using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelteRa.ViewModels.Services.Navigation;

/// <summary>
/// Memory of which project file holds each document, persisted as a small JSON map in the
/// PelteRa application-data folder, so a document found on disk can be traced back to the
/// project that owns it.
/// </summary>
public sealed class DocumentLocationIndex
{
    private const string APP_DATA_SUBDIRECTORY_NAME = "PelteRa";

    private const string FILE_NAME = "DocumentIndex.json";

    /// Indentation is cosmetic: a human can open the index while diagnosing a stale entry.
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };

    private readonly string m_path;

    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), APP_DATA_SUBDIRECTORY_NAME, FILE_NAME);

    public DocumentLocationIndex(string? path = null)
    {
        m_path = path ?? DefaultPath;
    }

    /// <remarks>
    /// Entries whose project no longer exists are dropped lazily, when a save rewrites the
    /// file; the lookup itself never modifies the file.
    /// </remarks>
    public Location? Find(Guid documentId)
    {
        // A missing key and a project file that has since been deleted both read as "not found";
        // the stale entry stays in the file until the next save.
        if (!Load().TryGetValue(Key(documentId), out Entry? entry) || !File.Exists(entry.ProjectPath))
        {
            return null;
        }

        return new Location(entry.ProjectPath, entry.ProjectName, entry.DocumentPath);
    }

    /// <summary>
    /// Records <paramref name="projectPath"/>'s current composition in one batch. The
    /// project's slice of the map is replaced wholesale rather than merged, so a document
    /// that has left the project no longer points at it.
    /// </summary>
    public void Record(string projectPath, string projectName, IEnumerable<(Guid Id, string StrdocPath)> documents)
    {
        try
        {
            // Load never throws and yields an empty case-insensitive map on a missing or corrupt
            // file, so a bad index is simply rebuilt by this save.
            var entries = Load();

            // Scoped by the supplied path.
            foreach (var key in entries.Where(e => SamePath(e.Value.ProjectPath, projectPath)).Select(e => e.Key).ToList())
            {
                entries.Remove(key);
            }

            // Re-adding a document id held by another project moves it here; the last recorded
            // project wins.
            foreach ((Guid id, string strdocPath) in documents)
            {
                // An empty id cannot identify a document, so recording it would make every unsaved
                // document share one key.
                if (id == Guid.Empty)
                {
                    continue;
                }

                entries[Key(id)] = new Entry { ProjectPath = projectPath, ProjectName = projectName, DocumentPath = strdocPath };
            }

            Save(entries);
        }
        catch (Exception)
        {
            // Caching; the next save retries.
        }
    }

    private Dictionary<string, Entry> Load()
    {
        try
        {
            if (!File.Exists(m_path))
            {
                return new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            }

            // The deserialized map compares keys case-sensitively; it is rebuilt with an
            // ignore-case comparer so ids written in another case still match.
            var loaded = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(m_path));
            return loaded is null
                ? new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, Entry>(
                    loaded.Where(e => e.Value?.ProjectPath.Length > 0),
                    StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private void Save(Dictionary<string, Entry> entries)
    {
        // Lazy prune: entries whose project file no longer exists are dropped.
        foreach (var key in entries.Where(e => !File.Exists(e.Value.ProjectPath)).Select(e => e.Key).ToList())
        {
            entries.Remove(key);
        }

        var directory = Path.GetDirectoryName(m_path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(m_path, JsonSerializer.Serialize(entries, SerializerOptions));
    }

    /// <summary>
    /// The "D" format (hyphenated, no braces) is the on-disk key form; changing it orphans every
    /// existing entry.
    /// </summary>
    private static string Key(Guid documentId) => documentId.ToString("D");

    private static bool SamePath(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    public sealed record Location(string ProjectPath, string ProjectName, string DocumentPath);

    /// <summary>
    /// The JSON property names are the file format; renaming them drops every stored entry on the
    /// next load.
    /// </summary>
    private sealed class Entry
    {
        [JsonPropertyName("project")]
        public string ProjectPath { get; set; } = string.Empty;

        [JsonPropertyName("name")]
        public string ProjectName { get; set; } = string.Empty;

        [JsonPropertyName("document")]
        public string DocumentPath { get; set; } = string.Empty;
    }
}
