/*
 * Assignment response, which is CommonResponse typed by ECommonResponseType with no added members.
 */
namespace Vallarix.LMS.WebService.Models.Licenses.Assign
{
    public class AssignLicenseResponse : CommonResponse<ECommonResponseType>
    {
    }
}
