/*
 * Carries a node's per-feature update entries, together with the common request fields, for a
 * license update.
 */
namespace Vallarix.LMS.WebService.Models.Licenses.Update
{
    public class UpdateLicensesRequest : CommonRequest
    {
        public required IEnumerable<FeatureUpdateRequest> Features { get; init; }
        public required string NodeId { get; init; }
    }
}
