/*
 * JSON data shapes for a chat-model messages request and its response, plus persisted settings for
 * that service. Each property maps to a snake_case wire name through JsonPropertyName.
 * ClaudeSettings loads and saves indented JSON in the roaming PelteRa folder. It keeps the API key
 * only in protected form, and GetApiKey and SetApiKey are the way to read and write it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelteRa.Services.AI
{
    public class ClaudeRequest
    {
        /// <summary>
        /// Same default model id, token limit and temperature as ClaudeSettings; nothing here
        /// copies values between the two, so a caller must carry them over.
        /// </summary>
        [JsonPropertyName("model")]
        public string Model { get; set; } = "claude-opus-5";

        [JsonPropertyName("max_tokens")]
        public int MaxTokens { get; set; } = 4096;

        [JsonPropertyName("messages")]
        public List<ClaudeMessage> Messages { get; set; } = new();

        [JsonPropertyName("temperature")]
        public double Temperature { get; set; } = 1.0;
    }

    public class ClaudeMessage
    {
        [JsonPropertyName("role")]
        public string Role { get; set; } = "user";

        /// <summary>
        /// Typed as object so it can hold either a plain string or a list of ClaudeContentBlock.
        /// System.Text.Json serializes object-typed properties by their runtime type, so both
        /// shapes reach the wire as intended.
        /// </summary>
        [JsonPropertyName("content")]
        public object Content { get; set; } = string.Empty;
    }

    public class ClaudeContentBlock
    {
        [JsonPropertyName("type")]
        public string Type { get; set; } = "text";

        /// <summary>
        /// Set for text blocks; image or document blocks leave it null and use Source instead.
        /// </summary>
        [JsonPropertyName("text")]
        public string? Text { get; set; }

        [JsonPropertyName("source")]
        public ClaudeContentSource? Source { get; set; }
    }

    public class ClaudeContentSource
    {
        /// <summary>
        /// Defaults to inline base64, with Data holding the encoded bytes and MediaType their MIME
        /// type.
        /// </summary>
        [JsonPropertyName("type")]
        public string Type { get; set; } = "base64";

        [JsonPropertyName("media_type")]
        public string MediaType { get; set; } = string.Empty;

        [JsonPropertyName("data")]
        public string Data { get; set; } = string.Empty;
    }

    public class ClaudeResponse
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("type")]
        public string Type { get; set; } = "message";

        [JsonPropertyName("role")]
        public string Role { get; set; } = "assistant";

        [JsonPropertyName("content")]
        public List<ClaudeResponseContent> Content { get; set; } = new();

        [JsonPropertyName("model")]
        public string Model { get; set; } = string.Empty;

        /// <summary>
        /// Empty unless the response JSON supplies it; Usage stays null when "usage" is absent.
        /// </summary>
        [JsonPropertyName("stop_reason")]
        public string StopReason { get; set; } = string.Empty;

        [JsonPropertyName("usage")]
        public ClaudeUsage? Usage { get; set; }
    }

    public class ClaudeResponseContent
    {
        [JsonPropertyName("type")]
        public string Type { get; set; } = "text";

        [JsonPropertyName("text")]
        public string Text { get; set; } = string.Empty;
    }

    public class ClaudeUsage
    {
        [JsonPropertyName("input_tokens")]
        public int InputTokens { get; set; }

        [JsonPropertyName("output_tokens")]
        public int OutputTokens { get; set; }
    }

    public class ClaudeSettings
    {
        /// <summary>
        /// Holds only the output of DataProtection.Protect; set it through SetApiKey, not directly.
        /// </summary>
        [JsonPropertyName("encrypted_api_key")]
        public string EncryptedApiKey { get; set; } = string.Empty;

        [JsonPropertyName("model")]
        public string Model { get; set; } = "claude-opus-5";

        [JsonPropertyName("max_tokens")]
        public int MaxTokens { get; set; } = 4096;

        [JsonPropertyName("temperature")]
        public double Temperature { get; set; } = 1.0;

        [JsonPropertyName("last_download_folder")]
        public string? LastDownloadFolder { get; set; }

        /// <summary>
        /// A missing file, the literal JSON null, or any read or parse failure all yield a new
        /// object with the default model, 4096 tokens and temperature 1.0.
        /// </summary>
        public static ClaudeSettings Load()
        {
            try
            {
                if (File.Exists(SettingsFilePath))
                {
                    var json = File.ReadAllText(SettingsFilePath);
                    return JsonSerializer.Deserialize<ClaudeSettings>(json) ?? new ClaudeSettings();
                }
            }
            catch
            {
                // fall through to defaults
            }

            return new ClaudeSettings();
        }

        public void Save()
        {
            try
            {
                var directory = Path.GetDirectoryName(SettingsFilePath);
                if (directory != null && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(SettingsFilePath, json);
            }
            catch
            {
                // Silently fail if we can't save settings
            }
        }

        /// <summary>
        /// Resolves to &lt;roaming AppData&gt;\PelteRa\ClaudeSettings.json. Static field
        /// initializers run before any static method, so Load can use it even though it is declared
        /// below.
        /// </summary>
        private static readonly string SettingsFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelteRa", "ClaudeSettings.json");

        /// <summary>
        /// Returns an empty string when no key is stored. Unlike SetApiKey, exceptions from
        /// Unprotect are not caught here and reach the caller.
        /// </summary>
        public string GetApiKey()
        {
            if (!string.IsNullOrEmpty(EncryptedApiKey))
            {
                return PelteRa.Services.Security.DataProtection.Unprotect(EncryptedApiKey);
            }
            return string.Empty;
        }

        /// <summary>
        /// Null or empty clears the stored key, and so does a failed Protect. A failure therefore
        /// drops the previously stored key rather than keeping it.
        /// </summary>
        public void SetApiKey(string apiKey)
        {
            if (string.IsNullOrEmpty(apiKey))
            {
                EncryptedApiKey = string.Empty;
                return;
            }
            try
            {
                EncryptedApiKey = PelteRa.Services.Security.DataProtection.Protect(apiKey);
            }
            catch
            {
                EncryptedApiKey = string.Empty;
            }
        }
    }
}
