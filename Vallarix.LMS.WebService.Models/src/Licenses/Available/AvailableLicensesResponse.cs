namespace Vallarix.LMS.WebService.Models.Licenses.Available
{
    public class AvailableLicensesResponse : CommonResponse<ECommonResponseType>
    {
        /// <summary>
        /// One entry per licence the node may take; null when the call failed.
        /// </summary>
        public IEnumerable<AvailableLicenseResponse>? Licenses { get; init; }
    }
}
