/*
 * Holds the details of a license offered for one feature. Every property is required and
 * init-only, so callers must set all of them in one object initializer, and nothing can change
 * them afterwards.
 */
using System;

namespace Vallarix.LMS.LicenseManagement.Models
{
    /// <summary>
    /// No logic of its own: each member just returns the value set at construction.
    /// </summary>
    internal class AvailableLicenseInfo : IAvailableLicenseInfo
    {
        /// <inheritdoc/>
        public required string FeatureTag { get; init; }

        /// <inheritdoc/>
        public required string FeatureName { get; init; }

        /// <inheritdoc/>
        public required string LicenseTag { get; init; }

        /// <inheritdoc/>
        public required DateTime? ExpirationDate { get; init; }

        /// <inheritdoc/>
        public required int RemainingActivations { get; init; }

        /// <inheritdoc/>
        public required bool ConsumesActivation { get; init; }

        /// <inheritdoc/>
        public required bool IsNotPreferred { get; init; }
    }
}
