/*
 * Adapts a verified FeatureLicense, plus its file path and display name, into the read-only
 * IAssignedLicenseInfo shape. The constructor copies every value once, so later changes to the
 * source license are not seen.
 */
using System;
using Vallarix.LMS.LicenseVerification;

namespace Vallarix.LMS.LicenseManagement.Models
{
    internal class AssignedLicenseInfo : IAssignedLicenseInfo
    {
        public string FeatureTag { get; }
        public string FeatureName { get; }
        public string LicenseTag { get; }
        public DateTime ExpirationDate { get; }
        public string FilePath { get; }
        public string SignatureId { get; }

        internal AssignedLicenseInfo(string filePath, string featureName, FeatureLicense featureLicense)
        {
            FilePath = filePath;
            FeatureTag = featureLicense.FeatureTag;
            FeatureName = featureName;
            LicenseTag = featureLicense.LicenseTag;
            // The license's LockEnd is exposed as the expiration date.
            ExpirationDate = featureLicense.LockEnd;
            SignatureId = featureLicense.SignatureId;
        }
    }
}
