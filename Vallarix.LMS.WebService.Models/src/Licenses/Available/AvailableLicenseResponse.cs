/*
 * Describes one license on offer for a feature: its tags, its expiry, its remaining activations
 * and whether using it spends an activation.
 */
namespace Vallarix.LMS.WebService.Models.Licenses.Available
{
    public class AvailableLicenseResponse
    {
        public required string FeatureTag { get; init; }
        public required string LicenseTag { get; init; }

        /// <summary>
        /// Because it is required, ExpirationDate must be set explicitly, even when the value is
        /// null.
        /// </summary>
        public required DateTime? ExpirationDate { get; init; }
        public required int RemainingActivations { get; init; }

        /// <summary>
        /// Not required, so it is false unless set.
        /// </summary>
        public bool ConsumesActivation { get; init; }
    }
}
