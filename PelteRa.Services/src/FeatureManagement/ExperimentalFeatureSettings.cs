/*
 * Holds on/off switches for experimental features, each false unless set, as
 * ExperimentalFeatures.json in the roaming PelteRa folder. Load returns defaults on a missing
 * file, JSON null or any read or parse error. Save creates the folder, writes indented JSON and
 * swallows failures.
 */
using System;
using System.IO;
using System.Text.Json;

namespace PelteRa.Services.FeatureManagement
{
    public sealed class ExperimentalFeatureSettings
    {
        private static readonly string SettingsFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PelteRa", "ExperimentalFeatures.json");

        /// <summary>
        /// No JsonPropertyName attributes, so the JSON keys are these PascalCase names. Keys absent
        /// from the file leave a flag false, and unknown keys are ignored.
        /// </summary>
        public bool AutoIdGeneration { get; set; }
        public bool AttributeRemoval { get; set; }
        public bool HierarchicalLevels { get; set; }
        public bool ReqIfInterop { get; set; }
        public bool JiraIntegration { get; set; }
        public bool Governance { get; set; }

        public static ExperimentalFeatureSettings Load()
        {
            try
            {
                if (File.Exists(SettingsFilePath))
                {
                    var json = File.ReadAllText(SettingsFilePath);
                    return JsonSerializer.Deserialize<ExperimentalFeatureSettings>(json)
                           ?? new ExperimentalFeatureSettings();
                }
            }
            catch
            {
                // If we can't read settings, use defaults
            }

            return new ExperimentalFeatureSettings();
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

                var json = JsonSerializer.Serialize(this, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                File.WriteAllText(SettingsFilePath, json);
            }
            catch
            {
                // Silently fail if we can't save settings
            }
        }
    }
}
