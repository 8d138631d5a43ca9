/*
 * Describes one component to be matched against findings as an immutable record of identifiers,
 * each defaulting to an empty string rather than null.
 */
using System;

namespace PelteRa.Intelligence.Matching
{
    /// <summary>
    /// Being a record, two instances with equal field values compare equal and hash alike, so
    /// duplicates can be detected by value.
    /// </summary>
    public sealed record ComponentRef
    {
        public string ComponentId { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
        public string SupplierId { get; init; } = string.Empty;
        public string PartNumber { get; init; } = string.Empty;
        public string FirmwareId { get; init; } = string.Empty;
        public string SiliconStepping { get; init; } = string.Empty;
        public string Purl { get; init; } = string.Empty;
        public string Cpe { get; init; } = string.Empty;
        public string Ecosystem { get; init; } = string.Empty;
        public string PackageName { get; init; } = string.Empty;
        public string Version { get; init; } = string.Empty;
        public string VersionScheme { get; init; } = string.Empty;
    }
}
