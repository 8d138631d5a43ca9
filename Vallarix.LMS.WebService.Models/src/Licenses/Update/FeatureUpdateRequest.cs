namespace Vallarix.LMS.WebService.Models.Licenses.Update
{
    public class FeatureUpdateRequest
    {
        /// <summary>
        /// Signature id of the licence the node holds for the feature, or null when it holds none.
        /// </summary>
        public required string FeatureTag { get; init; }
        public required string? LicenseSignatureId { get; init; }
    }
}
