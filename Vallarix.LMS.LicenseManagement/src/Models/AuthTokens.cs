using System.IO;

namespace Vallarix.LMS.LicenseManagement.Models
{
    /// <summary>
    /// Represents authentication tokens used for the LMS's webservice.
    /// </summary>
    internal sealed class AuthTokens
    {
        /// <summary>
        /// The file at this path holds only the refresh token, as plain text.
        /// </summary>
        private readonly string m_filename;

        /// <summary>
        /// Gets or sets the authentication token used to access password-protected content in the LMS's webservice.
        /// </summary>
        public string? AccessToken { get; set; }

        /// <summary>
        /// Gets or sets the token used to refresh an expired authentication token used to access password-protected content in the LMS's webservice.
        /// </summary>
        public string? RefreshToken { get; set; }

        /// <summary>
        /// Gets a value that indicates whether the refresh token is valid.
        /// </summary>
        public bool IsRefreshTokenValid
        {
            // Only emptiness is checked here; the token's expiry cannot be seen from this side.
            get { return !string.IsNullOrWhiteSpace(RefreshToken); }
        }

        /// <summary>
        /// Gets a value that indicates whether the access token is valid.
        /// </summary>
        public bool IsAccessTokenValid
        {
            // With the default of DateTime.MinValue, a new access token counts as invalid until a
            // caller sets an expiration.
            get { return !string.IsNullOrWhiteSpace(AccessToken) && DateTime.UtcNow < AccessTokenExpiration; }
        }

        /// <summary>
        /// Not saved and not loaded, so after a restart it is back to DateTime.MinValue and only
        /// the refresh token remains.
        /// </summary>
        public DateTime AccessTokenExpiration = DateTime.MinValue;


        /// <summary>
        /// Initializes a new instance of the <see cref="AuthTokens"/> class.
        /// </summary>
        /// <param name="appInfo">Application-specific information.</param>
        internal AuthTokens(ApplicationInfo appInfo)
        {
            // The access token is never read from disk, so a new instance has at most a refresh
            // token.
            m_filename = GetStorageFilename(appInfo);
            if (File.Exists(m_filename))
            {
                RefreshToken = File.ReadAllText(m_filename);
            }
        }


        /// <summary>
        /// Saves the authentication tokens for future use.
        /// </summary>
        public void Save()
        {
            // A null token deletes the stored file. An empty or whitespace string is still written
            // and reads back as invalid.
            if (RefreshToken == null)
            {
                if (File.Exists(m_filename))
                {
                    File.Delete(m_filename);
                }
                return;
            }
            // Makes sure the folder for the file exists before writing.
            Utilities.DotNet.Files.FileUtilities.EnsureFilePathIsAvailable(m_filename);
            File.WriteAllText(m_filename, RefreshToken);
        }

        /// <summary>
        /// Gets the name of the file that stores the authentication tokens.
        /// </summary>
        /// <param name="appInfo">Application-specific information.</param>
        /// <returns>The name of the file that stores the authentication tokens.</returns>
        private static string GetStorageFilename(ApplicationInfo appInfo)
        {
            return Path.Combine(appInfo.DataFolder, "AuthToken");
        }
    }
}
