/*
 * Two-outcome result code used by the simpler responses.
 */
namespace Vallarix.LMS.WebService.Models
{
    public enum ECommonResponseType
    {
        /// <summary>
        /// Error is 0, so an unset value of this enum reads as Error.
        /// </summary>
        Error,
        Success
    }
}
