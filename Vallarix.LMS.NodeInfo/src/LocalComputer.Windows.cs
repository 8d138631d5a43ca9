using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace Vallarix.LMS.NodeInfo
{
    /// <summary>
    /// Each property runs its WMI query afresh on every read, so repeated reads repeat the query
    /// cost and nothing is cached between them.
    /// </summary>
    public static class LocalComputer
    {
        /// <summary>
        /// Throws InvalidOperationException when no processor reports a non-blank ProcessorId.
        /// </summary>
        public static string ProcessorId { get { return GetLocalProcessorId(); } }

        /// <summary>
        /// Null when no baseboard reports a non-blank serial number.
        /// </summary>
        public static string MotherboardId { get { return GetLocalMotherboardId(); } }

        /// <summary>
        /// Throws InvalidOperationException when no disk serial is found for the system drive.
        /// </summary>
        public static string SystemDriveId { get { return GetLocalSystemDriveId(); } }

        /// <summary>
        /// Null when no qualifying adapter reports an even-length address.
        /// </summary>
        public static string NetIfIds { get { return GetLocalNetIfIds(); } }

        static string GetLocalProcessorId()
        {
            // Use WMI and the ManagementObjectSearcher class to query Win32_Processor.
            return CimQuery("Win32_Processor", "ProcessorId")
                ?? throw new InvalidOperationException("Processor not found!");
        }

        static string? GetLocalMotherboardId()
        {
            // Use WMI and the ManagementObjectSearcher class to query Win32_BaseBoard.
            // Get the first object that has a serial number and return it.
            return CimQuery("Win32_BaseBoard", "SerialNumber");
        }

        static string? GetLocalSystemDriveId()
        {
            // Find the system drive letter.
            string systemDrive = Environment.GetFolderPath(Environment.SpecialFolder.System).Substring(0, 2);

            // Substring(0, 2) throws on a shorter path, so this test only passes or the call has
            // already failed.
            if (systemDrive.Length == 2) // Typically single letter and colon.
            {
                // Backslashes and quotes are escaped because the drive is embedded in a WQL string
                // literal.
                string escapedDrive = systemDrive.Replace("\\", "\\\\").Replace("'", "\\'");

                // Use WMI and the ManagementObjectSearcher class to query Win32_LogicalDisk for the system drive.
                // Get the first object, get related Win32_DiskPartition objects, and then get related Win32_DiskDrive objects.
                using (var ldiskSearcher = new ManagementObjectSearcher($"SELECT DeviceID FROM Win32_LogicalDisk WHERE DeviceID = '{escapedDrive}'"))
                {
                    using (var ldiskResults = ldiskSearcher.Get())
                    {
                        foreach (var ldiskObj in ldiskResults.OfType<ManagementObject>())
                        {
                            // Walks logical disk to partition to physical disk; the first
                            // non-blank disk serial found along any path wins.
                            using (var dpartResults = ldiskObj.GetRelated("Win32_DiskPartition"))
                            {
                                foreach (var dpartObj in dpartResults.OfType<ManagementObject>())
                                {
                                    using (var ddriveResults = dpartObj.GetRelated("Win32_DiskDrive"))
                                    {
                                        foreach (var ddriveObj in ddriveResults.OfType<ManagementObject>())
                                        {
                                            var uidObj = ddriveObj.GetPropertyValue("SerialNumber");

                                            if (uidObj != null)
                                            {
                                                var uid = uidObj.ToString()?.Trim();

                                                if (!String.IsNullOrEmpty(uid))
                                                {
                                                    return uid;
                                                }
                                            }

                                        } // For each disk drive.
                                    }
                                } // For each disk partition.
                            }

                        } // For each logical disk.
                    }
                }
            }

            // Reached also when the drive letter is found but every related disk has a blank or
            // null serial.
            throw new InvalidOperationException("System drive not found!"); // No serial number found for the system drive.
        }

        /// <summary>
        /// Filters to present, non-virtual hardware adapters so virtual or software interfaces
        /// don't add addresses.
        /// </summary>
        static string? GetLocalNetIfIds()
        {
            var macAddresses = new List<string>();

            // Use WMI and the ManagementObjectSearcher class to query MSFT_NetAdapter.
            // Get all objects, analyze and iterate.

            using (var netIfSearcher = new ManagementObjectSearcher(@"root/StandardCimv2", "SELECT PermanentAddress FROM MSFT_NetAdapter WHERE ConnectorPresent = True AND Virtual = False AND HardwareInterface = True AND WdmInterface = False"))
            {
                using (var netIfResults = netIfSearcher.Get())
                {

                    foreach (var netIfObj in netIfResults.OfType<ManagementObject>())
                    {
                        var macObj = netIfObj.GetPropertyValue("PermanentAddress");

                        if (macObj != null)
                        {
                            var mac = FormatMacAddress(macObj.ToString()?.Trim());

                            if (!String.IsNullOrEmpty(mac))
                            {
                                macAddresses.Add(mac);
                            }

                        }
                    } // For each LAN adapter.

                    if (macAddresses.Count > 0)
                    {
                        // Addresses are joined in WMI enumeration order, so the string depends on
                        // that order staying stable.
                        return String.Join(",", macAddresses);
                    }
                }
            }

            return null; // No available network interfaces.
        }

        /// <summary>
        /// Splits the hex string into two-character pairs, e.g. "123456789ABC" becomes
        /// "12:34:56:78:9A:BC"; an empty string gives an empty result.
        /// </summary>
        static string? FormatMacAddress(string? macAddress)
        {
            // An odd length would make the last Substring run past the end of the string.
            if (macAddress == null || macAddress.Length % 2 != 0) return null; // Prevent exception.

            int bytes = macAddress.Length / 2;
            var parts = Enumerable.Range(0, bytes).Select(i => macAddress.Substring(i * 2, 2));
            return String.Join(":", parts); // 12:34:56:78:9A:BC
        }

        /// <summary>
        /// The class and property names are put into WQL directly, so only fixed names should be
        /// passed.
        /// </summary>
        static string? CimQuery(string cimClass, string cimProperty)
        {
            using (var searcher = new ManagementObjectSearcher($"SELECT {cimProperty} FROM {cimClass}"))
            {
                using (var results = searcher.Get())
                {
                    // Returns the first instance whose value is non-blank after trimming, skipping
                    // null or blank ones.
                    foreach (var result in results.OfType<ManagementObject>())
                    {
                        var cimObj = result.GetPropertyValue(cimProperty);

                        if (cimObj != null)
                        {
                            var cimVal = cimObj.ToString()?.Trim();

                            if (!String.IsNullOrEmpty(cimVal))
                            {
                                return cimVal;
                            }
                        }
                    }
                }
            }

            return null; // Didn't query or not found.
        }
    }
}
