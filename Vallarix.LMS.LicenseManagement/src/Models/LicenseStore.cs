using Vallarix.LMS.LicenseVerification;
using Vallarix.LMS.NodeInfo;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Utilities.DotNet;
using Utilities.DotNet.Collections;
using Utilities.DotNet.Files;

namespace Vallarix.LMS.LicenseManagement.Models
{
    /// <summary>
    /// Represents the store of valid licenses
    /// </summary>
    internal class LicenseStore
    {
        private readonly ComputerInfo m_computerInfo;
        private readonly LicenseVerifier m_licenseVerifier;
        /// <summary>
        /// Holds at most one license per feature tag, keyed by tag. Entries get in only through
        /// AddLicense, after verification and a check against the supported features.
        /// </summary>
        private readonly Dictionary<string, IAssignedLicenseInfo> m_validFeatures = new Dictionary<string, IAssignedLicenseInfo>();
        private readonly Dictionary<string, string> m_supportedFeatures;
        private readonly ApplicationInfo m_appInfo;

        /// <summary>
        /// Gets all valid features.
        /// </summary>
        public IEnumerable<IAssignedLicenseInfo> ValidFeatures
        {
            // Includes licenses that have already expired; HasValidFeature is the only place that
            // checks the date.
            get { return m_validFeatures.Values; }
        }

        /// <summary>
        /// Gets all features (valid or not).
        /// </summary>
        public IEnumerable<(string Tag, IAssignedLicenseInfo? LicenseInfo)> Features
        {
            get
            {
                // Gives one entry for each supported feature, with a null license where none is
                // held. Cached licenses for unsupported tags are never kept.
                foreach (string f in m_supportedFeatures.Keys)
                {
                    IAssignedLicenseInfo? l = m_validFeatures.GetValueOrDefault(f);
                    yield return (f, l);
                }
            }
        }

        /// <summary>
        /// Gets a dictionary of feature tags and their corresponding names.
        /// </summary>
        public IReadOnlyDictionary<string, string> SupportedFeatures
        {
            get { return m_supportedFeatures; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LicenseStore"/> class.
        /// </summary>
        /// <param name="computerInfo">Information about the current computer.</param>
        /// <param name="appInfo">Application-specific information.</param>
        /// <param name="features">The features supported by the application</param>
        internal LicenseStore(ComputerInfo computerInfo, ApplicationInfo appInfo, IEnumerable<(string tag, string name)> features)
        {
            // Checks names only, not tags. A duplicate tag makes ToDictionary throw
            // ArgumentException, and a null name throws NullReferenceException.
            if (features.Any(f => string.IsNullOrEmpty(f.name.Trim())))
            {
                throw new ArgumentException("Feature names cannot be empty");
            }

            m_computerInfo = computerInfo;
            m_appInfo = appInfo;

            m_supportedFeatures = features.ToDictionary(f => f.tag, f => f.name);

            // Certificates and the verifier must be ready before LoadLicenses, which verifies each
            // cached file.
            List<X509Certificate2> certificates = LoadCertificates();
            m_licenseVerifier = new LicenseVerifier(certificates);
            LoadLicenses();
        }

        /// <summary>
        /// Indicates whether the specified feature is enabled
        /// </summary>
        /// <param name="featureTag">The tag that identifies the feature being queried.</param>
        /// <returns>True if the feature has a valid license, false otherwise</returns>
        internal bool HasValidFeature(string featureTag)
        {
            IAssignedLicenseInfo? licenseInfo = m_validFeatures.GetValue(featureTag);
            // Expiration is compared with UtcNow, so ExpirationDate is expected to be in UTC.
            return licenseInfo != null && licenseInfo.ExpirationDate > DateTime.UtcNow;
        }

        internal void AddFeatureLicense(string licenseText, string expectedFeatureTag)
        {
            // The old license is deleted before the new one is checked, so a failure below still
            // leaves the feature without a license.
            DeleteFeatureLicense(expectedFeatureTag);

            FeatureLicense featureLicense = m_licenseVerifier.VerifyLicense(licenseText, m_computerInfo, out string? failureReason) ??
                throw new InvalidOperationException("Invalid license");

            if (featureLicense.FeatureTag != expectedFeatureTag)
            {
                throw new InvalidOperationException($"Mismatch between expected ('{expectedFeatureTag}') and actual ('{featureLicense.FeatureTag}') feature identifier");
            }

            if (!m_supportedFeatures.ContainsKey(expectedFeatureTag))
            {
                throw new InvalidOperationException($"Invalid feature '{expectedFeatureTag}'");
            }

            // Saving before AddLicense means a license with an earlier end date than the existing
            // one is written to disk but not kept in memory. Here no existing one is left, because
            // of the delete above.
            string filePath = SaveLicense(licenseText, featureLicense.LicenseTag);
            if (!AddLicense(filePath, featureLicense))
            {
                throw new InvalidOperationException($"Failed to add license for feature '{expectedFeatureTag}'");
            }
        }


        /// <summary>
        /// Deletes the license text for the specified feature.
        /// </summary>
        /// <param name="featureTag">The tag that identifies the feature.</param>
        /// <returns>True if the license was deleted, false otherwise.</returns>
        internal bool DeleteFeatureLicense(string featureTag)
        {
            if (m_validFeatures.GetValueOrDefault(featureTag) is IAssignedLicenseInfo li)
            {
                m_validFeatures.Remove(featureTag);
                // Deletes the cached file as well, so the license cannot come back on the next
                // load.
                File.Delete(li.FilePath);
                return true;
            }

            return false;
        }

        #region Private Methods
        /// <summary>
        /// Gets the certificates that are embedded in the current assembly.
        /// </summary>
        /// <returns>The certificates to use for verifying licenses.</returns>
        private static List<X509Certificate2> LoadCertificates()
        {
            Assembly currentAssembly = Assembly.GetExecutingAssembly();

            // Both certificates must be present. A missing resource throws, so the store cannot be
            // built at all.
            return
            [
                LoadCertificateFromResource(currentAssembly, "Root.cer"),
                LoadCertificateFromResource(currentAssembly, "Signing.cer"),
            ];
        }

        /// <summary>
        /// Loads a certificate from an embedded resource.
        /// </summary>
        /// <param name="assembly">The assembly that contains the embedded resource.</param>
        /// <param name="resourceName">The name of the embedded resource.</param>
        /// <returns>The certificate loaded from the resource.</returns>
        private static System.Security.Cryptography.X509Certificates.X509Certificate2 LoadCertificateFromResource(Assembly assembly, string resourceName)
        {
            string fullResourceName = $"{assembly.GetName().Name}.Resources.{resourceName}";
            using Stream stream = assembly.GetManifestResourceStream(fullResourceName) ??
                throw new InvalidOperationException($"Resource '{resourceName}' not found.");

            int bytesInStream = (int)stream.Length;
            byte[] buffer = new byte[bytesInStream];
            // A single Read can return fewer bytes than asked for; a short read is treated as an
            // error, not retried.
            if (stream.Read(buffer, 0, bytesInStream) != bytesInStream)
            {
                throw new InvalidOperationException($"Error reading certificate data from resource '{resourceName}'.");
            }
            return System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(buffer);
        }


        /// <summary>
        /// Loads the saved licenses.
        /// </summary>
        private void LoadLicenses()
        {
            string licensesDirectory = LicensesCacheDir;
            if (Directory.Exists(licensesDirectory))
            {
                // Only "*.xlic" files count, the same extension SaveLicense writes.
                IEnumerable<string> s = Directory.EnumerateFiles(licensesDirectory, "*.xlic");
                s.ForEach(LoadLicense);
            }
        }

        /// <summary>
        /// Adds a license to the store of valid licenses if it's valid.  Otherwise, it will delete the license file.
        /// </summary>
        /// <param name="filePath">The path to the file containing the license text.</param>
        private void LoadLicense(string filePath)
        {
            string licenseText = File.ReadAllText(filePath);
            FeatureLicense? featureLicense = m_licenseVerifier.VerifyLicense(licenseText, m_computerInfo, out string? failureReason);
            // Files that fail verification, name an unsupported feature, or end earlier than a
            // license already loaded for the same feature are deleted from disk. Which file is
            // kept depends on the order files are listed in.
            if (featureLicense == null || !AddLicense(filePath, featureLicense))
            {
                File.Delete(filePath);
            }
        }

        /// <summary>
        /// Attempts to add a license to the dictionary of valid features.
        /// </summary>
        /// <param name="filePath">The path to the file where the license is stored.</param>
        /// <param name="featureLicense">The feature license.</param>
        /// <returns>True if the license corresponds to a valid feature and does not have an expiration date
        /// earlier than the license that's already in the dictionary.
        /// False otherwise.</returns>
        private bool AddLicense(string filePath, FeatureLicense featureLicense)
        {
            if (!m_supportedFeatures.TryGetValue(featureLicense.FeatureTag, out string? featureName))
            {
                return false;
            }

            IAssignedLicenseInfo? existingFeatureLicense = m_validFeatures.GetValueOrDefault(featureLicense.FeatureTag);
            if (existingFeatureLicense != null)
            {
                // A newer license with an equal or later LockEnd replaces the old one. Only a
                // strictly later existing expiration keeps the old one.
                if (existingFeatureLicense.ExpirationDate > featureLicense.LockEnd)
                {
                    return false;
                }

                // This removes the old license's file from disk too, not just the dictionary
                // entry.
                DeleteFeatureLicense(featureLicense.FeatureTag);
            }

            m_validFeatures[featureLicense.FeatureTag] = new AssignedLicenseInfo(filePath, featureName, featureLicense);
            return true;
        }

        /// <summary>
        /// Saves the license text.
        /// </summary>
        /// <param name="licenseText">The license text to save.</param>
        /// <param name="licenseTag">The license identifier.</param>
        /// <returns>The path to the file where the license was saved.</returns>
        private string SaveLicense(string licenseText, string licenseTag)
        {
            // Named after the license tag, so saving the same license again overwrites its file.
            string filePath = Path.Combine(LicensesCacheDir, $"{licenseTag}.xlic");

            FileUtilities.EnsureFilePathIsAvailable(filePath);
            File.WriteAllText(filePath, licenseText);
            return filePath;
        }

        /// <summary>
        /// Gets the path to the directory where licenses are saved.
        /// </summary>
        private string LicensesCacheDir
        {
            get { return Path.Combine(m_appInfo.DataFolder, "LicensesCache"); }
        }
        #endregion
    }
}
