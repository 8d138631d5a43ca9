namespace Vallarix.LMS.WebService.Models.Licenses.Update
{
    public class FeatureUpdateResponse
    {
        /// <summary>
        /// The licence text is only sent when the node must store a new licence for the feature.
        /// </summary>
        public required string FeatureTag { get; init; }
        public required EFeatureState State { get; init; }
        public string? LicenseText { get; init; }
    }
}
