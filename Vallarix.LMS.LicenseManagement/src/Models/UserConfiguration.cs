using System.IO;
using System.Text.Json;
using Utilities.DotNet.Files;

namespace Vallarix.LMS.LicenseManagement.Models
{
    /// <summary>
    /// Represents user configuration settings
    /// </summary>
    internal sealed class UserConfiguration
    {
        /// <summary>
        /// Used when the file is missing or has no server value. A value is never checked to be a
        /// valid URI.
        /// </summary>
        private const string DEFAULT_SERVER_URI = "license-server.example";
        private readonly string m_filename;
        private static readonly JsonSerializerOptions JSON_SERIALIZER_OPTIONS = new() { WriteIndented = true };

        /// <summary>
        /// Gets or sets the username for the current user.
        /// </summary>
        public string? Username { get; set; }

        /// <summary>
        /// Gets or sets the LMS webservice's server URL
        /// </summary>
        public string ServerUrl { get; set; } = null!;

        /// <summary>
        /// Initializes a new instance of the <see cref="UserConfiguration"/> class.
        /// </summary>
        /// <param name="appInfo">Application-specific information.</param>
        /// <exception cref="InvalidDataException"></exception>
        internal UserConfiguration(ApplicationInfo appInfo)
        {
            m_filename = GetUserConfigFilename(appInfo);
            if (!File.Exists(m_filename))
            {
                // A missing file gives defaults and writes nothing; the file appears only after
                // Save.
                Username = string.Empty;
                ServerUrl = DEFAULT_SERVER_URI;
                return;
            }

            // A file with bad JSON makes Deserialize throw JsonException. Only a literal "null"
            // reaches the InvalidDataException.
            UserConfigFile userFile = JsonSerializer.Deserialize<UserConfigFile>(File.ReadAllText(m_filename)) ??
                throw new InvalidDataException("Invalid user configuration file");

            Username = userFile.Username ?? string.Empty;
            // Handles an explicit JSON null. An empty string stays empty and does not fall back to
            // the default.
            ServerUrl = userFile.ServerUrl ?? DEFAULT_SERVER_URI;
        }

        /// <summary>
        /// Gets the name of the file that stores the user configuration.
        /// </summary>
        /// <param name="appInfo">Application-specific information.</param>
        /// <returns>The path name of the user configuration file.</returns>
        private static string GetUserConfigFilename(ApplicationInfo appInfo)
        {
            return Path.Combine(appInfo.DataFolder, "UserConfig.json");
        }

        /// <summary>
        /// Saves the current user configuration settings.
        /// </summary>
        public void Save()
        {
            string userConfigText = JsonSerializer.Serialize(new UserConfigFile()
            {
                Username = Username,
                ServerUrl = ServerUrl,
            }, JSON_SERIALIZER_OPTIONS);

            FileUtilities.EnsureFilePathIsAvailable(m_filename);
            File.WriteAllText(m_filename, userConfigText);
        }

        /// <summary>
        /// Represents the user configuration file data.
        /// </summary>
        private sealed class UserConfigFile
        {
            /// <summary>
            /// These defaults apply when a key is missing from the JSON, so a missing ServerUrl
            /// loads as empty, not as the default server.
            /// </summary>
            public string Username { get; set; } = string.Empty;

            public string ServerUrl { get; set; } = string.Empty;
        }
    }
}
