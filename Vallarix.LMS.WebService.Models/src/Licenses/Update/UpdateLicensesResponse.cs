namespace Vallarix.LMS.WebService.Models.Licenses.Update
{
    public class UpdateLicensesResponse : CommonResponse<EUpdateLicensesResponseType>
    {
        /// <summary>
        /// The state of each feature sent in the request, when the server processed it.
        /// </summary>
        public IEnumerable<FeatureUpdateResponse>? Features { get; init; }
    }
}
