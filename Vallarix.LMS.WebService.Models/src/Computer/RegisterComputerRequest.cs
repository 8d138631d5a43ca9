/*
 * Adds to the common request fields a computer's name and id, plus optional hardware identifiers,
 * for registering that computer.
 */
namespace Vallarix.LMS.WebService.Models.Computer
{
    public class RegisterComputerRequest : CommonRequest
    {
        public required string Name { get; init; }
        /// <summary>
        /// ProcessorId, MotherboardId, SystemDriveId and NetIfIds are not required, so they stay
        /// null when an initializer leaves them out.
        /// </summary>
        public string ProcessorId { get; init; }
        public string MotherboardId { get; init; }
        public string SystemDriveId { get; init; }
        public string NetIfIds { get; init; }
        public required string ComputerId { get; init; }
    }
}
