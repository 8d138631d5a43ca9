namespace Vallarix.LMS.LicenseManagement.Models
{
    /// <summary>
    /// Represents assigned license information.
    /// </summary>
    internal interface IAssignedLicenseInfo : ILicenseInfo
    {
        /// <summary>
        /// The date that the license expires.
        /// </summary>
        DateTime ExpirationDate { get; }

        /// <summary>
        /// The path to the license file.
        /// </summary>
        string FilePath { get; }

        /// <summary>
        /// The ID of the node license signing certificate.
        /// </summary>
        string SignatureId { get; }
    }
}
