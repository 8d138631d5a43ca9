/*
 * Verifies signed license XML against a fixed set of certificates supplied at construction. The
 * constructor sorts the certificates into CA and verification certificates, checks each
 * verification certificate's chain against the supplied CAs only, and indexes the accepted ones by
 * Subject Key Identifier (SKI) bytes. VerifyLicense parses the license into a FeatureLicense,
 * picks the certificate whose SKI matches the one named in the XML signature, checks the
 * signature, and confirms the signature covers the license's Data element. It then checks the
 * license node against the current device and reports any failure through the error out parameter
 * instead of throwing.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Vallarix.LMS.LicenseVerification.I18N;
using Vallarix.LMS.NodeInfo;
using Utilities.DotNet;
using Utilities.DotNet.Cryptography;
using Utilities.DotNet.Cryptography.XML;

namespace Vallarix.LMS.LicenseVerification;

/// <summary>
/// Provides license verification
/// </summary>
public sealed class LicenseVerifier
{
    /// <summary>
    /// Provides an implementation of <see cref="IEqualityComparer"/> that compares <see cref="ReadOnlyMemory{T}"/> elements
    /// </summary>
    private sealed class MemoryEqualityComparer : IEqualityComparer<ReadOnlyMemory<byte>>
    {
        /// <summary>
        /// The hash is computed from the byte contents, so two separate buffers holding the same
        /// SKI land in the same bucket.
        /// </summary>
        public int GetHashCode(ReadOnlyMemory<byte> obj)
        {
            HashCode hashCode = new();
            hashCode.AddBytes(obj.Span);
            return hashCode.ToHashCode();
        }

        /// <summary>
        /// Compares contents, not identity, because ReadOnlyMemory's own equality only matches
        /// views over the same underlying storage.
        /// </summary>
        public bool Equals(ReadOnlyMemory<byte> a, ReadOnlyMemory<byte> b)
        {
            return a.Span.SequenceEqual(b.Span);
        }
    }

    /// <summary>
    /// Maps SKI bytes to verification certificates. It is filled only by LoadCertificates during
    /// construction, and VerifyLicense reads it using the SKI taken from the signature.
    /// </summary>
    private readonly Dictionary<ReadOnlyMemory<byte>, X509Certificate2> m_verificationCertificates = new(new MemoryEqualityComparer());

    /// <summary>
    /// Initializes a new instance of the class
    /// </summary>
    public LicenseVerifier(IEnumerable<X509Certificate2> certificates)
    {
        // Any certificate that fails a check, or a duplicate verification SKI rejected by
        // Dictionary.Add, makes this constructor throw.
        LoadCertificates(certificates);
    }

    /// <summary>
    /// Runs once before the first instance is created, so the registration is in place before any
    /// signature is checked.
    /// </summary>
    static LicenseVerifier()
    {
        ECDsaSha256SignatureDescription.Register();
    }

    /// <summary>
    /// Verifies a license
    /// </summary>
    public FeatureLicense? VerifyLicense(string licenseText, INodeInfo nodeInfo, out string? error)
    {
        // Stays null on success. Each failure path returns null with a message prefixed by the
        // phase that failed: format or validation.
        error = null;
        XmlDocument xmlDoc = new();
        XmlElement signature;
        XmlElement dataElement;
        FeatureLicense featureLicense;
        try
        {
            xmlDoc.LoadXml(licenseText);
            XmlElement xmlElement = xmlDoc.DocumentElement!;
            // The constructor rejects a missing Data element, so the null-forgiving access on the
            // next line cannot see null.
            featureLicense = new(xmlElement);
            dataElement = xmlElement["Data"]!;

            // Needed by the SignedXml class
            signature = xmlElement["Signature"] ?? throw new ArgumentException(LibraryLocalizer.Localize("Missing 'Signature' XML element"));
        }
        catch (Exception exc)
        {
            error = LibraryLocalizer.Localize($"Invalid license format: {exc.Message}");
            return null;
        }

        try
        {
            // The second phase runs only after the structure has parsed, so every value used here
            // exists.
            SignedXml signedXml = new(xmlDoc);
            signedXml.LoadXml(signature);
            ReadOnlyMemory<byte>? verificationCertificateId = signedXml.GetSubjectKeyIdentifierBytes();
            if (verificationCertificateId is null)
            {
                throw new ArgumentException(LibraryLocalizer.Localize("Missing SKI in the signature"));
            }

            // A signature naming an SKI that was not loaded at construction is rejected here,
            // before any cryptographic check.
            X509Certificate2 verificationCertificate = m_verificationCertificates.GetValue(verificationCertificateId.Value) ?? throw new InvalidOperationException(LibraryLocalizer.Localize("Verification certificate not found"));
            // Passing true checks only the signature value; the certificate's chain was already
            // validated in LoadCertificates. The element check stops a valid signature that covers
            // some other element from being accepted.
            if (!signedXml.CheckSignature(verificationCertificate, true) || !IsSignedElement(signedXml, xmlDoc, dataElement))
            {
                throw new InvalidOperationException(LibraryLocalizer.Localize("License verification failure"));
            }

            // The device binding is checked only after the signature is trusted, so an unsigned
            // NodeId never decides the result.
            if (!featureLicense.CheckDevice(nodeInfo))
            {
                throw new InvalidOperationException(LibraryLocalizer.Localize("License not valid for the device"));
            }

            return featureLicense;
        }
        catch (Exception exc)
        {
            error = LibraryLocalizer.Localize($"Error validating license: {exc.Message}");
            return null;
        }
    }

    /// <summary>
    /// Loads root certificates
    /// </summary>
    /// <exception cref="ArgumentException"></exception>
    private void LoadCertificates(IEnumerable<X509Certificate2> certificates)
    {
        // Set certificates validation policy
        const X509RevocationMode revocationMode = X509RevocationMode.NoCheck;
        const X509VerificationFlags verificationFlags = X509VerificationFlags.AllFlags;

        // Chains are built only against the supplied roots, with revocation checks and certificate
        // downloads turned off. Validation therefore never reaches the system store or the
        // network.
        X509ChainPolicy chainPolicy = new()
        {
            RevocationMode = revocationMode,
            VerificationFlags = verificationFlags,
            TrustMode = X509ChainTrustMode.CustomRootTrust,
            DisableCertificateDownloads = true,
        };

        // Split certificates
        IEnumerable<X509Certificate2> caCertificates = from c in certificates where c.IsCertificateAuthority() select c;
        // Both queries are deferred, so the input sequence is enumerated once by each loop. All CA
        // certificates are placed in the policy before any chain is built.
        IEnumerable<X509Certificate2> verificationCertificates = from c in certificates where !c.IsCertificateAuthority() select c;

        // Process CA certificates
        foreach (X509Certificate2 caCertificate in caCertificates)
        {
            // Check the certificate
            ReadOnlyMemory<byte> caId = CheckCaCertificate(caCertificate);

            // Select the target store
            ReadOnlyMemory<byte>? caParentSki = caCertificate.GetAuthorityKeyIdentifierBytes();
            // A CA is a root when it has no Authority Key Identifier or when that identifier
            // equals its own SKI. For example, a self-signed CA whose AKI and SKI hold the same
            // bytes goes into CustomTrustStore.
            if (caParentSki is null || caParentSki.Value.Span.SequenceEqual(caId.Span))
            {
                // The certificate is a root certificate, so add it to the CustomTrustStore
                chainPolicy.CustomTrustStore.Add(caCertificate);
            }
            else
            {
                // The certificate is an intermediary certificate, so add it to the ExtraStore collection
                chainPolicy.ExtraStore.Add(caCertificate);
            }
        }

        // Process verification certificates
        foreach (X509Certificate2 verificationCertificate in verificationCertificates)
        {
            // Check the certificate
            ReadOnlyMemory<byte> verificationId = CheckVerificationCertificate(verificationCertificate);

            // Check the trust chain
            using X509Chain localCertificateChain = new()
            {
                ChainPolicy = chainPolicy
            };
            // A true result means the chain reported status entries; only the first entry's text
            // goes into the exception.
            if (BuildChain(localCertificateChain, verificationCertificate))
            {
                X509ChainStatus status = localCertificateChain.ChainStatus[0];
                throw new ArgumentException(LibraryLocalizer.Localize($"The certificate chain is not valid (Error: {status.StatusInformation})"));
            }

            // Store the verification certificate
            m_verificationCertificates.Add(verificationId, verificationCertificate);
        }
    }

    /// <summary>
    /// Checks that the element is the one covered by a reference of the signature
    /// </summary>
    private static bool IsSignedElement(SignedXml signedXml, XmlDocument xmlDoc, XmlElement element)
    {
        // The id here still carries its prefix, for example "x-ABC", so the matching reference URI
        // is "#x-ABC". A missing id or an absent SignedInfo counts as not signed.
        string id = element.GetAttribute("id");
        if (id.Length == 0 || signedXml.SignedInfo is null)
        {
            return false;
        }

        foreach (object reference in signedXml.SignedInfo.References)
        {
            if (reference is Reference signedReference && signedReference.Uri == "#" + id)
            {
                // Only the first reference with a matching URI decides the result. The element
                // that SignedXml resolves for that id must be the same instance FeatureLicense
                // parsed.
                return ReferenceEquals(signedXml.GetIdElement(xmlDoc, id), element);
            }
        }

        return false;
    }

    [ExcludeFromCodeCoverage]
    private static bool BuildChain(X509Chain chain, X509Certificate2 certificate)
    {
        // Throws when Build fails, and otherwise returns whether any status entries were reported.
        if (!chain.Build(certificate))
        {
            throw new ArgumentException(LibraryLocalizer.Localize("The certificate chain cannot be verified"));
        }

        return chain.ChainStatus.Length != 0;
    }

    /// <summary>
    /// Checks a certificate of type CA
    /// </summary>
    /// <exception cref="ArgumentException"></exception>
    private static ReadOnlyMemory<byte> CheckCaCertificate(X509Certificate2 certificate)
    {
        ReadOnlyMemory<byte> ski = CheckCertificate(certificate);

        // Check certificate key usage
        X509KeyUsageFlags? keyUsageFlags = certificate.GetKeyUsageFlags();
        // A certificate without a key usage extension yields null here, which also fails the
        // check.
        if (keyUsageFlags?.HasFlag(X509KeyUsageFlags.KeyCertSign) != true)
        {
            throw new ArgumentException("The certificate cannot sign certificates");
        }

        return ski;
    }

    /// <summary>
    /// Checks a certificate of type verification
    /// </summary>
    /// <exception cref="ArgumentException"></exception>
    private static ReadOnlyMemory<byte> CheckVerificationCertificate(X509Certificate2 certificate)
    {
        ReadOnlyMemory<byte> ski = CheckCertificate(certificate);

        // Check certificate key usage
        X509KeyUsageFlags? keyUsageFlags = certificate.GetKeyUsageFlags();
        if (keyUsageFlags?.HasFlag(X509KeyUsageFlags.DigitalSignature) != true)
        {
            throw new ArgumentException("The certificate cannot verify signatures");
        }

        return ski;
    }

    /// <summary>
    /// Checks a certificate
    /// </summary>
    /// <exception cref="ArgumentException"></exception>
    private static ReadOnlyMemory<byte> CheckCertificate(X509Certificate2 certificate)
    {
        // Check the certificate
        ReadOnlyMemory<byte>? ski = certificate.GetSubjectKeyIdentifierBytes();
        // Every certificate needs an SKI, because the SKI is the key used to look up and compare
        // certificates.
        if (ski is null)
        {
            throw new ArgumentException("The certificate has no Subject Key Identifier");
        }

        return ski.Value;
    }
}
