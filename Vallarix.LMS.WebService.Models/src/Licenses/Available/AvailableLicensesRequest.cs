/*
 * Asks which licenses are available to a node for the given feature names, alongside the common
 * request fields.
 */
namespace Vallarix.LMS.WebService.Models.Licenses.Available
{
    public class AvailableLicensesRequest : CommonRequest
    {
        public required IEnumerable<string> Features { get; init; }
        public required string NodeId { get; init; }
    }
}
