namespace Vallarix.LMS.LicenseManagement
{
    /// <summary>
    /// Represents the method that will handle a FeatureLicenseUpdated event.
    /// </summary>
    /// <param name="featureTag">The tag that identifies the feature being updated.</param>
    /// <param name="isActive">True if the feature is active, false otherwise.</param>
    public delegate void FeatureLicenseUpdatedEventHandler(string featureTag, bool isActive);
}
