/*
 * Fills a ComputerInfo with this machine's processor, board, system disk and adapter identifiers.
 */
namespace Vallarix.LMS.NodeInfo
{
    public class LocalComputerInfo : ComputerInfo
    {
        /// <summary>
        /// Throws when no processor or system disk serial is found.
        /// </summary>
        public LocalComputerInfo()
            : base(LocalComputer.ProcessorId, LocalComputer.MotherboardId, LocalComputer.SystemDriveId, LocalComputer.NetIfIds)
        {
        }
    }
}
