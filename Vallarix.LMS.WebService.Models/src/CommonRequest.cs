/*
 * Holds the vendor, app id, app version and client version that the computer and license request
 * types inherit, and every one of them must be set in the object initializer.
 */
namespace Vallarix.LMS.WebService.Models
{
    public class CommonRequest
    {
        public required string Vendor  { get; init; }
        public required string AppId { get; init; }
        public required string AppVer { get; init; }
        public required string ClientVer { get; init; }
    }
}
