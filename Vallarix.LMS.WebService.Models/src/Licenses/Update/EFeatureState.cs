/*
 * Three states a feature can take during a license update.
 */
namespace Vallarix.LMS.WebService.Models.Licenses.Update
{
    public enum EFeatureState
    {
        /// <summary>
        /// ActiveSameLicense is 0, the value an unset field of this type takes.
        /// </summary>
        ActiveSameLicense,
        ActiveNewLicense,
        NotActive
    }
}
