/*
 * Result codes for a license update, with more cases than the two-value common type.
 */
namespace Vallarix.LMS.WebService.Models.Licenses.Update
{
    public enum EUpdateLicensesResponseType
    {
        /// <summary>
        /// Error is 0, the default for an unset value.
        /// </summary>
        Error,
        ComputerNotFound,
        NoChanges,
        LicenseChanges
    }
}
