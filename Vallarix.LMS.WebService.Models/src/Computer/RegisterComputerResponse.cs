/*
 * Response to computer registration, reusing CommonResponse with the Error/Success result type and
 * adding no members.
 */
namespace Vallarix.LMS.WebService.Models.Computer
{
    public class RegisterComputerResponse : CommonResponse<ECommonResponseType>
    {
    }
}
