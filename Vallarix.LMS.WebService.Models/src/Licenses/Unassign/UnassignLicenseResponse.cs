/*
 * Unassignment response, which is CommonResponse typed by ECommonResponseType with no added
 * members.
 */
namespace Vallarix.LMS.WebService.Models.Licenses.Unassign
{
    public class UnassignLicenseResponse : CommonResponse<ECommonResponseType>
    {
    }
}
