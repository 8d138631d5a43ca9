/*
 * Holds the vendor name, app id and version, and works out this application's per-user data folder
 * from them once, when the object is built.
 */
using System;
using System.IO;

namespace Vallarix.LMS.LicenseManagement.Models
{
    public class ApplicationInfo
    {
        public string VendorName { get; }
        public string AppId { get; }
        public string AppVersion { get; }
        public string DataFolder { get; }

        public ApplicationInfo(string vendorName, string appId, string appVersion)
        {
            VendorName = vendorName;
            AppId = appId;
            AppVersion = appVersion;

            // The result is LocalApplicationData, then CLMS, then vendor, then app id;
            // Path.Combine throws if vendorName or appId is null.
            DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CLMS", VendorName, AppId);
        }
    }
}
