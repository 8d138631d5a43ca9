// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

using System.Security.Cryptography.X509Certificates;

namespace Utilities.DotNet.Cryptography;

/// <summary>
/// Reading of X.509 certificate extensions.
/// </summary>
public static class X509CertificateUtilities
{
    private const string SUBJECT_KEY_IDENTIFIER_OID = "2.5.29.14";
    private const string KEY_USAGE_OID = "2.5.29.15";
    private const string BASIC_CONSTRAINTS_OID = "2.5.29.19";
    private const string AUTHORITY_KEY_IDENTIFIER_OID = "2.5.29.35";

    /// <summary>
    /// Gets the Subject Key Identifier of the certificate, or null when it has none.
    /// </summary>
    public static ReadOnlyMemory<byte>? GetSubjectKeyIdentifierBytes(this X509Certificate2 certificate)
    {
        X509Extension? extension = certificate.Extensions[SUBJECT_KEY_IDENTIFIER_OID];
        return extension is null ? null : new X509SubjectKeyIdentifierExtension(extension, extension.Critical).SubjectKeyIdentifierBytes;
    }

    /// <summary>
    /// Gets the key identifier of the Authority Key Identifier extension of the certificate, or null
    /// when it has none.
    /// </summary>
    public static ReadOnlyMemory<byte>? GetAuthorityKeyIdentifierBytes(this X509Certificate2 certificate)
    {
        X509Extension? extension = certificate.Extensions[AUTHORITY_KEY_IDENTIFIER_OID];
        return extension is null ? null : new X509AuthorityKeyIdentifierExtension(extension.RawData, extension.Critical).KeyIdentifier;
    }

    /// <summary>
    /// Gets the key usages of the certificate, or null when it has no Key Usage extension.
    /// </summary>
    public static X509KeyUsageFlags? GetKeyUsageFlags(this X509Certificate2 certificate)
    {
        X509Extension? extension = certificate.Extensions[KEY_USAGE_OID];
        return extension is null ? null : new X509KeyUsageExtension(extension, extension.Critical).KeyUsages;
    }

    /// <summary>
    /// Whether the Basic Constraints extension of the certificate marks it as a certificate authority.
    /// </summary>
    public static bool IsCertificateAuthority(this X509Certificate2 certificate)
    {
        X509Extension? extension = certificate.Extensions[BASIC_CONSTRAINTS_OID];
        return extension is not null && new X509BasicConstraintsExtension(extension, extension.Critical).CertificateAuthority;
    }
}
