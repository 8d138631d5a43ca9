using System;
using System.IO;
using System.Text.Json;

namespace PelteRa.Services.AI;

/// <summary>
/// User preferences for inline requirement drafting. Persisted beside the LLM credentials so the
/// cost / latency trade-off is configurable without touching the secret store.
/// </summary>
public sealed class InlineCompletionSettings
{
    /// <summary>
    /// Scope stores one of these strings, but nothing here rejects other values loaded from the
    /// file.
    /// </summary>
    public const string ScopeWords = "Words";
    public const string ScopeSentence = "Sentence";
    public const string ScopeLine = "Line";

    /// <summary>
    /// Per-user application data, in the same folder as the provider settings file.
    /// </summary>
    private static readonly string SettingsFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PelteRa", "InlineCompletionSettings.json");

    public bool Enabled { get; set; }

    /// <summary>Empty means "use the configured LLM model"; set to pick a faster/cheaper one just for drafting.</summary>
    public string ModelOverride { get; set; } = string.Empty;

    /// <summary>
    /// Delay in milliseconds after typing stops before a completion is requested.
    /// </summary>
    public int DebounceMs { get; set; } = 350;

    public bool FadeIn { get; set; } = true;

    public string Scope { get; set; } = ScopeSentence;

    public bool TabAcceptsWord { get; set; }

    /// <summary>
    /// Minimum number of typed characters before drafting starts.
    /// </summary>
    public int MinPrefixChars { get; set; } = 2;

    /// <summary>
    /// A missing file, a read error, bad JSON or a literal JSON null all give the defaults, with
    /// drafting disabled.
    /// </summary>
    public static InlineCompletionSettings Load()
    {
        try
        {
            if (File.Exists(SettingsFilePath))
            {
                var json = File.ReadAllText(SettingsFilePath);
                var loaded = JsonSerializer.Deserialize<InlineCompletionSettings>(json);
                if (loaded is not null)
                {
                    return loaded;
                }
            }
        }
        catch
        {
            // Swallow — defaults are fine (disabled).
        }

        return new InlineCompletionSettings();
    }

    /// <summary>
    /// The file is overwritten in place. The caller gets no signal if the save fails.
    /// </summary>
    public void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(SettingsFilePath);
            if (dir is not null && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(SettingsFilePath, json);
        }
        catch
        {
            // Swallow — the UI surfaces a generic save failure.
        }
    }
}
