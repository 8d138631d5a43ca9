/*
 * Captures a feature license's tag, expiry and signature alongside its file path and display name,
 * copying them once at construction into read-only properties.
 */
using System;
using Vallarix.LMS.LicenseVerification;

namespace Vallarix.LMS.LicenseManagement.Models
{
    internal class FeatureLicenseInfo
    {
        public string FeatureId { get; }
        public string FeatureName { get; }
        public DateTime ExpirationDate { get; }

        internal string FilePath { get; }
        internal string SignatureId { get; }

        internal FeatureLicenseInfo(string filePath, string featureName, FeatureLicense featureLicense)
        {
            FilePath = filePath;
            FeatureId = featureLicense.FeatureTag;
            FeatureName = featureName;
            // Expiration is taken from the license's LockEnd value.
            ExpirationDate = featureLicense.LockEnd;
            SignatureId = featureLicense.SignatureId;
        }
    }
}
