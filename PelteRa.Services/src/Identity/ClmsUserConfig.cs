/*
 * Reads and seeds the server and username that CLMS tools record in UserConfig.json files.
 * SeedServer writes a server into one folder's file only when that file records no server other
 * than localhost and no username, and it keeps every other property it finds. Find searches CLMS*
 * folders under the local application data folder, newest file first, and returns the first
 * non-blank ServerUrl it finds. Both methods report I/O, access and JSON errors as nothing written
 * or nothing found instead of throwing them.
 */
using System.Text.Json;

namespace PelteRa.Services.Identity;

/// <summary>
/// Finds and writes the sign-in CLMS keeps in its UserConfig.json files
/// under the local application data folder.
/// </summary>
public static class ClmsUserConfig
{
    /// <summary>The development deployment.</summary>
    public const string DEVELOPMENT_SERVER = "clms-dev.licensing.example";

    public const string USER_CONFIG_FILE = "UserConfig.json";

    /// <summary>
    /// Seeds a server into another tool's UserConfig.json, leaving anything
    /// else in the file alone. A recorded non-local server or a recorded
    /// username leaves the file untouched. Returns false when nothing was
    /// written.
    /// </summary>
    public static bool SeedServer(string dataFolder, string server)
    {
        // Blank arguments return false before any file is read or created.
        if (string.IsNullOrWhiteSpace(dataFolder) || string.IsNullOrWhiteSpace(server))
            return false;

        string file = Path.Combine(dataFolder, USER_CONFIG_FILE);

        try
        {
            Dictionary<string, object?> values = new Dictionary<string, object?>();

            if (File.Exists(file))
            {
                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(file));

                // A file whose root is not a JSON object is left as it is and not overwritten.
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                    return false;

                foreach (JsonProperty property in document.RootElement.EnumerateObject())
                    values[property.Name] = property.Value.Clone();

                // A missing or non-string ServerUrl counts as empty, so it does not block seeding.
                string current = (values.TryGetValue("ServerUrl", out object? value) && value is JsonElement element &&
                    element.ValueKind == JsonValueKind.String ? element.GetString() : null)?.Trim() ?? string.Empty;
                string username = (values.TryGetValue("Username", out value) && value is JsonElement name &&
                    name.ValueKind == JsonValueKind.String ? name.GetString() : null)?.Trim() ?? string.Empty;

                // A server of "localhost" or "LOCALHOST" with an empty username is replaced; any
                // other recorded server, or any non-blank username, returns false.
                if ((current.Length != 0 && !current.Equals("localhost", StringComparison.OrdinalIgnoreCase)) ||
                    username.Length != 0)
                    return false;
            }

            values["ServerUrl"] = server.Trim();

            // An existing Username entry, including an empty one, is kept; a missing one is added
            // as empty.
            if (!values.ContainsKey("Username"))
                values["Username"] = string.Empty;

            // The folder is created so that a file that did not exist yet can be written.
            Directory.CreateDirectory(dataFolder);
            File.WriteAllText(file, JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return false;
        }
    }

    /// <summary>Under %LocalAppData%; null when CLMS has never been signed into.</summary>
    public static (string Server, string Username)? Find(string? localAppData = null)
    {
        string root = localAppData ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        try
        {
            if (!Directory.Exists(root))
                return null;

            // Only top-level CLMS* folders are searched, and each is searched recursively; the
            // files are sorted by last write time, newest first.
            IEnumerable<string> files = Directory.EnumerateDirectories(root, "CLMS*")
                .SelectMany(directory => Directory.EnumerateFiles(directory, USER_CONFIG_FILE, SearchOption.AllDirectories))
                .OrderByDescending(File.GetLastWriteTimeUtc);

            foreach (string file in files)
            {
                try
                {
                    using JsonDocument document = JsonDocument.Parse(File.ReadAllText(file));
                    string? server = document.RootElement.TryGetProperty("ServerUrl", out JsonElement s) ? s.GetString() : null;
                    string? username = document.RootElement.TryGetProperty("Username", out JsonElement u) ? u.GetString() : null;

                    // A file with a blank server is skipped in favour of the next older file; a
                    // missing username becomes empty.
                    if (!string.IsNullOrWhiteSpace(server))
                        return (server, username ?? string.Empty);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
                {
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        // Null is returned when the root folder is missing, when no file has a server, or when the
        // folder search itself fails.
        return null;
    }

    /// <summary>The known CLMS deployments.</summary>
    public static IReadOnlyList<string> KnownServers { get; } = new[]
    {
        "clms.licensing.example",
        "clms-test.licensing.example",
        "clms-dev.licensing.example"
    };
}
