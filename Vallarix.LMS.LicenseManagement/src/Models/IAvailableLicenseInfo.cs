namespace Vallarix.LMS.LicenseManagement.Models
{
    // Represents available license information.
    internal interface IAvailableLicenseInfo : ILicenseInfo
    {
        /// <summary>
        /// The date that the feature license expires.
        /// </summary>
        DateTime? ExpirationDate { get; }

        /// <summary>
        /// The remaining number of remaining activations.
        /// </summary>
        int RemainingActivations { get; }

        /// <summary>
        /// Whether the license consumes an activation (the activation does not count toward a limited term only).
        /// </summary>
        bool ConsumesActivation { get; }

        /// <summary>
        /// Indicates whether the license is not the license that is acquired upon request.
        /// </summary>
        bool IsNotPreferred { get; }
    }
}
