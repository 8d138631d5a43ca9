/*
 * Signs a manifest hash with a certificate and checks signatures that name this service's key id.
 * Sign trims the name, builds the sign-off payload in UTC, opens the certificate for that call and
 * disposes it afterwards. Verify rebuilds the payload from the record's fields and hands it to the
 * CMS check. Chain trust is not judged here.
 */
using System.Security.Cryptography.X509Certificates;

namespace PelteRa.Assessment.Core.Versioning;

/// <summary>Signs with a certificate as a detached CMS signature, and verifies signatures made with the key id
/// this service stands for.</summary>
public sealed class PkiCertSigningService : ISigningService
{
    /// <summary>
    /// Called on each Sign, and the returned certificate is disposed after that call.
    /// </summary>
    private readonly Func<X509Certificate2> m_openCertificate;

    public PkiCertSigningService(string keyId, string vetting, Func<X509Certificate2> openCertificate)
    {
        KeyId = keyId;
        Vetting = vetting;
        m_openCertificate = openCertificate;
    }

    public string Method => "pki-cert";

    public string KeyId { get; }

    public string Vetting { get; }

    public SignatureRecord Sign(string manifestSha256, string signerName, string intent, DateTimeOffset whenUtc)
    {
        if (string.IsNullOrWhiteSpace(signerName))
        {
            throw new ArgumentException("A signer name is required.", nameof(signerName));
        }

        var name = signerName.Trim();
        // A null intent is stored as empty, so Verify rebuilds the same payload.
        var note = intent ?? string.Empty;
        var when = whenUtc.ToUniversalTime();
        var payload = EcdsaSignatures.SignOffPayload(Method, manifestSha256, name, note, when, KeyId);

        using var certificate = m_openCertificate();
        return new SignatureRecord(name, note, when, Method, PkiCertSignatures.Sign(certificate, payload), KeyId, Vetting);
    }

    public bool Verify(string manifestSha256, SignatureRecord signature)
    {
        // Only signatures made by this method with this service's key are ours to judge.
        if (signature.Method != Method || signature.KeyId != KeyId)
        {
            return false;
        }

        var payload = EcdsaSignatures.SignOffPayload(
            signature.Method, manifestSha256, signature.SignerName, signature.Intent, signature.SignedUtc, signature.KeyId);

        // A bad signature or a signer fingerprint that differs from KeyId both give false; signer
        // and reason are dropped.
        return PkiCertSignatures.Verify(signature.Value, payload, KeyId, out _, out _);
    }
}
