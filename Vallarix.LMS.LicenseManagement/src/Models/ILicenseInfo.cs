namespace Vallarix.LMS.LicenseManagement.Models
{
    /// <summary>
    /// Represents Vallarix license information
    /// </summary>
    internal interface ILicenseInfo
    {
        /// <summary>
        /// The tag that identifies the feature.
        /// </summary>
        string FeatureTag { get; }

        /// <summary>
        /// The name of the feature.
        /// </summary>
        string FeatureName { get; }

        /// <summary>
        /// The license's identifier.
        /// </summary>
        string LicenseTag { get; }

    }
}
