/*
 * Names the license and node whose assignment is removed, alongside the common request fields.
 */
namespace Vallarix.LMS.WebService.Models.Licenses.Unassign
{
    public class UnassignLicenseRequest : CommonRequest
    {
        public required string LicenseId { get; init; }
        public required string NodeId { get; init; }
    }
}
