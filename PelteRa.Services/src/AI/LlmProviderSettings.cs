using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelteRa.Services.Security;

namespace PelteRa.Services.AI;

/// <summary>
/// The user's model choice — a provider/model pair and its API key.
/// </summary>
public sealed class LlmProviderSettings
{
    public const string AnthropicKind = "anthropic";
    public const string OpenAiKind = "openai";
    public const string MockKind = "mock";
    public const string DemoKind = "demo";

    /// <summary>
    /// Order matters: Presets[0] is the fallback for an unknown selection and for Load when no Groq
    /// preset exists. LoadLocalGroqKey runs once, when the type initializes, so later key changes
    /// reach this preset through ResolveApiKey only when no key was found then.
    /// </summary>
    private static readonly List<ProviderPreset> s_presets = new()
    {
        new("Anthropic Claude (Opus 5)", AnthropicKind, string.Empty, "claude-opus-5", chunkTokenBudget: 180_000),
        new("Anthropic Claude (Sonnet 5)", AnthropicKind, string.Empty, "claude-sonnet-5", chunkTokenBudget: 180_000),
        new("OpenAI — GPT-5.6", OpenAiKind, string.Empty, "gpt-5.6", chunkTokenBudget: 120_000),

        // Groq: fast, free, and the key lives on the dev box (env var / %APPDATA%\PelteRa key
        // file), resolved once at definition time and used as the built-in default key.
        new("Groq — GPT-OSS 120B (free)", OpenAiKind, "https://api.groq.com/openai/v1", "openai/gpt-oss-120b", LoadLocalGroqKey(), chunkTokenBudget: 8_000),
        new("Google Gemini 3.7 Flash", OpenAiKind, "https://generativelanguage.googleapis.com/v1beta/openai", "gemini-3.7-flash", chunkTokenBudget: 120_000),
        new("Cerebras — GPT-OSS 120B (free)", OpenAiKind, "https://api.cerebras.ai/v1", "gpt-oss-120b", chunkTokenBudget: 8_000),
        new("Ollama — Qwen3 8B (local)", OpenAiKind, "http://localhost:11434/v1", "qwen3:8b", chunkTokenBudget: 24_000),

        // The deterministic offline engine (MockLlmProvider): no network, works with no key,
        // so the assessment runs with zero credits.
        new("Offline mock (no API, no credits)", MockKind, string.Empty, string.Empty, chunkTokenBudget: 120_000),
    };

    private static readonly string SettingsFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PelteRa", "LlmProviderSettings.json");

    /// <summary>
    /// Matched against preset names by exact, case-sensitive equality.
    /// </summary>
    public string SelectedPresetName { get; set; } = string.Empty;

    public string ProviderKind { get; set; } = OpenAiKind;

    public string BaseUrl { get; set; } = string.Empty;

    public string Model { get; set; } = string.Empty;

    /// <summary>
    /// Holds only the DataProtection-protected form; use SetApiKey rather than assigning a raw key.
    /// </summary>
    public string EncryptedApiKey { get; set; } = string.Empty;

    /// <summary>
    /// Extended-thinking token budget for the Anthropic chat (0 = off).
    /// </summary>
    public int ThinkingBudgetTokens { get; set; }

    /// <summary>The provider's built-in server-side web search, used by the chat's Online/Offline toggle.</summary>
    public bool EnableWebSearch { get; set; }

    public static IReadOnlyList<ProviderPreset> Presets => s_presets;

    /// <summary>
    /// Registers an additional provider preset at runtime (before the first <see cref="Load"/>),
    /// so a deployment can ship more providers without editing this shared file.
    /// Replaces any existing preset with the same name.
    /// </summary>
    public static void RegisterPreset(ProviderPreset preset)
    {
        // The old entry is removed before the new one is added, so a replaced preset moves to the
        // end. Replacing the first preset therefore changes the fallback.
        s_presets.RemoveAll(p => p.Name == preset.Name);
        s_presets.Add(preset);
    }

    /// <summary>
    /// Not persisted; it is re-derived from the selected preset on every read.
    /// </summary>
    [JsonIgnore]
    public int ChunkTokenBudget => SelectedPreset.ChunkTokenBudget;

    [JsonIgnore]
    public ProviderPreset SelectedPreset =>
        Presets.FirstOrDefault(p => p.Name == SelectedPresetName) ?? Presets[0];

    /// <summary>
    /// An existing but unreadable file yields the Groq defaults, not the user's earlier choice.
    /// </summary>
    public static LlmProviderSettings Load()
    {
        try
        {
            if (File.Exists(SettingsFilePath))
            {
                var json = File.ReadAllText(SettingsFilePath);
                var loaded = JsonSerializer.Deserialize<LlmProviderSettings>(json);
                if (loaded is not null)
                {
                    return loaded;
                }
            }
        }
        catch
        {
            // Swallow — defaults are fine.
        }

        // Default to the Groq preset (fast, free); the local mock stays selectable.
        var preset = Presets.FirstOrDefault(p => p.Name.StartsWith("Groq", StringComparison.Ordinal)) ?? Presets[0];
        // No key is stored here; ResolveApiKey supplies the fallback key at use time.
        return new LlmProviderSettings
        {
            SelectedPresetName = preset.Name,
            ProviderKind = preset.Kind,
            BaseUrl = preset.BaseUrl,
            Model = preset.Model,
        };
    }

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
            // Writing to a uniquely named temp file and then swapping it in means an interrupted
            // write leaves the previous file whole.
            var tempPath = SettingsFilePath + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(tempPath, json);
            if (File.Exists(SettingsFilePath))
            {
                // File.Replace needs the destination to exist, so a first save moves the file
                // instead.
                File.Replace(tempPath, SettingsFilePath, null);
            }
            else
            {
                File.Move(tempPath, SettingsFilePath);
            }
        }
        catch
        {
            // Swallow — the UI surfaces a generic save-failure message.
        }
    }

    /// <summary>
    /// An empty stored value returns empty without calling Unprotect. Exceptions from Unprotect are
    /// not caught here.
    /// </summary>
    public string GetApiKey()
    {
        return string.IsNullOrEmpty(EncryptedApiKey)
            ? string.Empty
            : DataProtection.Unprotect(EncryptedApiKey);
    }

    public void SetApiKey(string apiKey)
    {
        EncryptedApiKey = string.IsNullOrEmpty(apiKey)
            ? string.Empty
            : DataProtection.Protect(apiKey);
    }

    /// <summary>
    /// API key used for completions: the key configured for this provider, or the selected preset's
    /// built-in default key, or — preconfigured for seamless use — for Anthropic, the Claude CLI key;
    /// for Groq, the local dev key.
    /// </summary>
    public string ResolveApiKey()
    {
        var own = GetApiKey();
        if (!string.IsNullOrWhiteSpace(own))
        {
            return own;
        }

        // The preset's key goes only to the preset's own endpoint, not to a base URL typed over it.
        var presetKey = SelectedPreset.ApiKey;
        if (!string.IsNullOrWhiteSpace(presetKey) && string.Equals(BaseUrl, SelectedPreset.BaseUrl, StringComparison.OrdinalIgnoreCase))
        {
            return presetKey;
        }

        // For Anthropic with no key of its own, falls back to the Claude settings key. Any failure
        // while loading it gives an empty key.
        if (ProviderKind == AnthropicKind)
        {
            try
            {
                return ClaudeSettings.Load().GetApiKey();
            }
            catch
            {
                return string.Empty;
            }
        }

        // Groq is detected by substring in BaseUrl, not by preset name, so any custom URL
        // containing "groq" also qualifies.
        if (BaseUrl.Contains("groq", StringComparison.OrdinalIgnoreCase))
        {
            return LoadLocalGroqKey() ?? string.Empty;
        }

        return string.Empty;
    }

    private static string? LoadLocalGroqKey()
    {
        // The environment variable takes precedence over the key file. Both values are trimmed.
        var envKey = Environment.GetEnvironmentVariable("GROQ_API_KEY");
        if (!string.IsNullOrWhiteSpace(envKey))
        {
            return envKey.Trim();
        }

        try
        {
            var path = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "PelteRa", "groq_api_key.txt");
            if (File.Exists(path))
            {
                var fromFile = File.ReadAllText(path).Trim();
                if (fromFile.Length > 0)
                {
                    return fromFile;
                }
            }
        }
        catch
        {
            // Swallow — falls through to the mock/unconfigured path.
        }

        // Null means no key was found; ResolveApiKey maps it to an empty string.
        return null;
    }
}

/// <summary>An OpenAI-compatible provider preset; users can always override every field.</summary>
/// <param name="ChunkTokenBudget">Input-token budget per extraction chunk, sized to the
/// provider's limits (Groq and Cerebras 8K, local Ollama 24K; larger for paid tiers, 100K by default).</param>
/// <param name="ApiKey">Optional built-in default key; the user's own key (Settings) wins.</param>
public sealed class ProviderPreset
{
    /// <summary>
    /// The chunk budget defaults to 100_000 input tokens when not given.
    /// </summary>
    public ProviderPreset(string name, string kind, string baseUrl, string model, string? apiKey = null, int chunkTokenBudget = 100_000)
    {
        Name = name;
        Kind = kind;
        BaseUrl = baseUrl;
        Model = model;
        ApiKey = apiKey;
        ChunkTokenBudget = chunkTokenBudget;
    }

    public string Name { get; }

    public string Kind { get; }

    public string BaseUrl { get; }

    public string Model { get; }

    public string? ApiKey { get; }

    public int ChunkTokenBudget { get; }

    public override string ToString() => Name;
}
