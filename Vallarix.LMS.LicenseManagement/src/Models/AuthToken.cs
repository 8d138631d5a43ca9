/*
 * Keeps an authorization token in memory and mirrors it to a file named AuthToken in the
 * application's data folder. The constructor loads that file if present, and each change through
 * Value rewrites it.
 */
using System;
using System.IO;

namespace Vallarix.LMS.LicenseManagement.Models
{
    /// <summary>Caches the authorization token.</summary>
    internal sealed class AuthToken
    {
        readonly string m_filename;
        string? m_value;

        public string? Value { get => m_value; set
            {
                // Setting an equal value skips the disk write.
                if (value != m_value)
                {
                    m_value = value;
                    Save();
                }
            } }

        public bool IsValid => !String.IsNullOrWhiteSpace(Value);

        /// <summary>Constructor</summary>
        internal AuthToken(ApplicationInfo appInfo)
        {
            m_filename = GetStorageFilename(appInfo);

            if (File.Exists(m_filename))
            {
                m_value = File.ReadAllText(m_filename);
            }
        }

        private void Save()
        {
            // Null removes the file, so the next load starts without a token; empty text is still
            // written, though IsValid rejects it.
            if (Value == null)
            {
                if (File.Exists(m_filename))
                    File.Delete(m_filename);
            }
            else
            {
                Utilities.DotNet.Files.FileUtilities.EnsureFilePathIsAvailable(m_filename);
                File.WriteAllText(m_filename, Value);
            }
        }

        private static string GetStorageFilename(ApplicationInfo appInfo)
            => Path.Combine(appInfo.DataFolder, "AuthToken");
    }
}
