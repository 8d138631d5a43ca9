using System.IO;
using System.Text.Json;

namespace PelteRa.Interop.Jira;

/// <summary>
/// A .ssjira.json project file at the project root — the file that makes a
/// directory a "Jira project".
/// </summary>
/// <param name="BaseUrl">
/// The Jira instance, e.g. "https://<c>your-domain</c>.atlassian.net".
/// </param>
public sealed record JiraProjectBinding(string BaseUrl, string ProjectKey,
                                        string? WebLinkBase = null)
{
    public const string FILE_NAME = ".ssjira.json";

    /// <summary>Loads the project's binding, or null when absent/unreadable.</summary>
    public static JiraProjectBinding? Load(string projectRoot)
    {
        string path = Path.Combine(projectRoot, FILE_NAME);
        try
        {
            // Deserialize can also return null when the file's JSON is the literal null. Only
            // JsonException and IOException are caught, so other failures, such as an unauthorized
            // read, still propagate.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<JiraProjectBinding>(File.ReadAllText(path))
                : null;
        }
        catch (JsonException)  { return null; }
        catch (IOException)    { return null; }
    }

    /// <summary>
    /// Overwrites any existing binding file. Property names follow the record's casing because no
    /// naming policy is set, which is the form Load reads back.
    /// </summary>
    public void Save(string projectRoot) =>
        File.WriteAllText(Path.Combine(projectRoot, FILE_NAME),
                          JsonSerializer.Serialize(this, new JsonSerializerOptions
                          {
                              WriteIndented = true
                          }));
}
