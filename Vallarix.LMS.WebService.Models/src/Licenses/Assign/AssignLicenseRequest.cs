/*
 * Names the license and node for an assignment, on top of the common request fields.
 */
namespace Vallarix.LMS.WebService.Models.Licenses.Assign
{
    public class AssignLicenseRequest : CommonRequest
    {
        public required string LicenseId { get; init; }
        public required string NodeId { get; init; }
    }
}
