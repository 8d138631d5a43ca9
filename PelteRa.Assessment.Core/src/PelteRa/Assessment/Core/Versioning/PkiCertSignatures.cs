using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace PelteRa.Assessment.Core.Versioning;

/// <summary>
/// PKI-cert signatures are detached CMS (RFC 5652) signatures with the certificate embedded. The key id is the
/// fingerprint of the certificate's SubjectPublicKeyInfo.
/// </summary>
public static class PkiCertSignatures
{
    /// <summary>The fingerprint that names a PKI-cert signer, taken over the certificate's
    /// SubjectPublicKeyInfo.</summary>
    public static string KeyIdOf(X509Certificate2 certificate)
    {
        // The id depends only on the public key, so a renewed certificate over the same key keeps
        // the same key id.
        return EcdsaSignatures.KeyIdOf(PublicKeyOf(certificate));
    }

    /// <summary>The certificate's public key as base64 SubjectPublicKeyInfo.</summary>
    public static string PublicKeyOf(X509Certificate2 certificate)
    {
        return Convert.ToBase64String(certificate.PublicKey.ExportSubjectPublicKeyInfo());
    }

    /// <summary>The chain a stored certificate carries, to the root: DER certificates, base64, comma-joined.
    /// Intermediates and root are included when the chain builds; a certificate with no chain carries itself.</summary>
    public static string ExportChain(X509Certificate2 certificate)
    {
        using var chain = new X509Chain();
        // Export only gathers the path; revocation and unknown roots are ignored so a private-CA
        // chain still exports.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;

        // The Build result is ignored: a chain that fails trust still yields whatever elements
        // were found.
        chain.Build(certificate);

        // With no elements found, the export falls back to the certificate alone.
        var certs = chain.ChainElements.Count > 0
            ? chain.ChainElements.Cast<X509ChainElement>().Select(e => e.Certificate)
            : new[] { certificate };

        // Base64 never contains a comma, so the comma-joined list splits back unambiguously in
        // ImportChain.
        return string.Join(",", certs.Select(c => Convert.ToBase64String(c.Export(X509ContentType.Cert))));
    }

    public static IReadOnlyList<X509Certificate2> ImportChain(string? chain)
    {
        var certificates = new List<X509Certificate2>();
        // Null, empty or blank input gives an empty list, not an error.
        if (string.IsNullOrWhiteSpace(chain))
        {
            return certificates;
        }

        // Order is kept as exported, leaf first and root last; JudgeChain relies on the last entry
        // being the root.
        foreach (var item in chain.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                certificates.Add(new X509Certificate2(Convert.FromBase64String(item.Trim())));
            }
            catch (Exception ex) when (ex is FormatException or CryptographicException)
            {
                // A corrupt entry is skipped.
            }
        }

        return certificates;
    }

    /// <summary>A detached CMS signature over <paramref name="payload"/> with SHA-256, carrying the whole chain
    /// of the certificate, which must hold its private key.</summary>
    public static string Sign(X509Certificate2 certificate, string payload)
    {
        if (!certificate.HasPrivateKey)
        {
            throw new CryptographicException("The certificate has no private key.");
        }

        var content = new ContentInfo(Encoding.UTF8.GetBytes(payload));
        // Detached: the payload is not carried in the signature, so Verify must rebuild it byte
        // for byte.
        var cms = new SignedCms(content, detached: true);
        var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, certificate)
        {
            IncludeOption = X509IncludeOption.WholeChain,
            DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1")
        };

        // Silent signing fails instead of prompting if key access needs user interaction.
        cms.ComputeSignature(signer, silent: true);
        return Convert.ToBase64String(cms.Encode());
    }

    /// <summary>True when <paramref name="signatureBase64"/> is a CMS signature by a certificate whose
    /// fingerprint is <paramref name="expectedKeyId"/> over <paramref name="payload"/>. Judging who that signer
    /// is belongs to trust — see <see cref="JudgeChain"/>.</summary>
    public static bool Verify(
        string signatureBase64,
        string payload,
        string expectedKeyId,
        out X509Certificate2? signer,
        out string reason)
    {
        signer = null;
        try
        {
            var content = new ContentInfo(Encoding.UTF8.GetBytes(payload));
            var cms = new SignedCms(content, detached: true);
            cms.Decode(Convert.FromBase64String(signatureBase64));

            if (cms.SignerInfos.Count == 0)
            {
                reason = "The CMS signature names no signer.";
                return false;
            }

            // Only the signature math is checked here; certificate validity and trust are left to
            // JudgeChain.
            cms.CheckSignature(verifySignatureOnly: true);

            // Only the first signer is examined; any further SignerInfos are not checked.
            signer = cms.SignerInfos[0].Certificate;
            if (signer is null)
            {
                reason = "The CMS signature carries no signer certificate.";
                return false;
            }

            var fingerprint = KeyIdOf(signer);
            if (fingerprint != expectedKeyId)
            {
                reason = $"The CMS signature was made with key {fingerprint}, not {expectedKeyId}.";
                return false;
            }

            reason = $"CMS signature verified: {signer.Subject}";
            return true;
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            reason = $"The CMS signature does not verify: {ex.Message}";
            return false;
        }
    }

    /// <summary>Judge the embedded chain at the moment of signing: to the OS roots, or to the root recorded at
    /// enrollment. The core reports where the chain ends; whether either counts is the app's decision.</summary>
    public static (EChainTrust Level, string Reason) JudgeChain(
        X509Certificate2 signer,
        IReadOnlyList<X509Certificate2> enrolledChain,
        DateTimeOffset atUtc)
    {
        // The chain is judged at the signing time, so a certificate that has since expired still
        // counts if it was valid then.
        if (TryBuild(signer, enrolledChain, atUtc, customRoots: null, out var osReason))
        {
            return (EChainTrust.MachineTrusted, "chain to a root this computer trusts");
        }

        // The recorded path is the whole chain; its last element is the root it claims. The chain is built
        // against ONLY that root, with no revocation check.
        var root = enrolledChain.LastOrDefault();
        // Custom root trust ignores the OS store, so this passes only when the path ends at
        // exactly the recorded root.
        if (root is not null && TryBuild(signer, enrolledChain, atUtc, customRoots: new[] { root }, out _))
        {
            return (EChainTrust.EnrollmentTrusted, $"chain to the root recorded at enrollment ({root.Subject})");
        }

        // The reason reported is the OS attempt's, not the enrollment-root attempt's.
        return (EChainTrust.Untrusted, osReason);
    }

    /// <summary>True when the certificate, with the given extra certificates, chains to a root this computer
    /// trusts right now.</summary>
    public static bool IsMachineTrusted(X509Certificate2 certificate, IReadOnlyList<X509Certificate2> extra)
    {
        return TryBuild(certificate, extra, DateTimeOffset.UtcNow, customRoots: null, out _);
    }

    private static bool TryBuild(
        X509Certificate2 leaf,
        IReadOnlyList<X509Certificate2> extra,
        DateTimeOffset atUtc,
        X509Certificate2[]? customRoots,
        out string reason)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.VerificationTime = atUtc.UtcDateTime;

        foreach (var certificate in extra)
        {
            chain.ChainPolicy.ExtraStore.Add(certificate);
        }

        if (customRoots is not null)
        {
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            foreach (var certificate in customRoots)
            {
                chain.ChainPolicy.CustomTrustStore.Add(certificate);
            }
        }

        try
        {
            var built = chain.Build(leaf);
            // Distinct drops status lines repeated across chain elements.
            reason = built ? "chain built" : string.Join("; ", chain.ChainStatus.Select(s => s.StatusInformation.Trim()).Distinct());
            return built;
        }
        catch (CryptographicException ex)
        {
            reason = ex.Message;
            return false;
        }
    }
}
