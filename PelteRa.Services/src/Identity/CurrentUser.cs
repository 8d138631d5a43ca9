using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using PelteRa.Assessment.Core.Versioning;

namespace PelteRa.Services.Identity;

/// <summary>
/// The person at this machine, as signing resolves them: the wizard-written
/// fields, the chosen signing method, and the enrollment the key belongs to.
/// Without a loaded identity the values fall back to the claimed defaults
/// rather than null.
/// </summary>
public interface ICurrentUser
{
    string UserId { get; }
    string DisplayName { get; }
    string Email { get; }
    string Method { get; }
    ESigningTier Tier { get; }

    /// <summary>True when a signing identity was loaded.</summary>
    bool IsEnrolled { get; }

    /// <summary>The signing key id; null when claimed.</summary>
    string? KeyId { get; }

    /// <summary>The enrollment the signing key belongs to; null when claimed.</summary>
    KeyEnrollment? Enrollment { get; }

    /// <summary>The signer behind this identity, vetting stamped.</summary>
    ISigningService CreateSigner(string? vetting);

    /// <summary>
    /// Opens the enrolled signing key. Tier 1 prompts for the passphrase;
    /// Tiers 2 and 3 open the CNG key.
    /// </summary>
    ECDsa OpenPrivateKey();

    /// <summary>
    /// Signs one UTF-8 payload with the key opened by <see cref="OpenPrivateKey"/>.
    /// Callers that must produce the fixed raw encoding call
    /// <c>EcdsaSignatures.Sign</c> directly.
    /// </summary>
    string SignPayload(string payload)
    {
        using ECDsa key = OpenPrivateKey();
        return EcdsaSignatures.Sign(key, payload);
    }
}

/// <summary>
/// The machine's identity, read from the wizard-written file when loaded.
/// </summary>
public sealed class CurrentUser : ICurrentUser
{
    private readonly SigningIdentity? m_identity;

    /// <summary>
    /// Supplies the local-passphrase-key passphrase (Tier 1) at open time; the
    /// UI registers a modal prompt. Unset means Tier 1 cannot open; a null
    /// answer cancels signing.
    /// </summary>
    public static Func<string, string?>? PassphrasePrompt { get; set; }

    private CurrentUser(SigningIdentity? identity)
    {
        m_identity = identity;
    }

    /// <summary>The identity read from the local file now.</summary>
    public static ICurrentUser Load()
    {
        return new CurrentUser(SigningIdentity.Load());
    }

    /// <summary>With no file behind it at all.</summary>
    public static ICurrentUser Anonymous()
    {
        return new CurrentUser(null);
    }

    // The loaded values stand; the machine username is the fallback.
    public string UserId => m_identity?.UserId ?? SigningIdentity.SlugOf(Environment.UserName);
    public string DisplayName => m_identity?.DisplayName ?? Environment.UserName;
    public string Email => m_identity?.Email ?? string.Empty;
    public string Method => m_identity?.Method ?? "claimed";
    public ESigningTier Tier => m_identity?.Tier ?? ESigningTier.Claimed;
    public bool IsEnrolled => m_identity is not null;
    public string? KeyId => m_identity?.KeyId;
    public KeyEnrollment? Enrollment => m_identity?.ToEnrollment();

    /// <summary>The signer for this identity — signed under any enrolment, claimed otherwise.</summary>
    public ISigningService CreateSigner(string? vetting)
    {
        if (m_identity is not null)
        {
            // For a certificate, KeyId is passed to the signer and the certificate is opened
            // lazily at signing time through the delegate.
            if (m_identity.Tier == ESigningTier.PkiCert)
                return new PkiCertSigningService(m_identity.KeyId!, vetting, OpenCertificate);

            // The key opener is passed as a delegate, so a passphrase prompt or hardware PIN only
            // happens when a signature is actually made.
            return new KeyedSigningService(
                m_identity.Method, m_identity.KeyId!, vetting,
                OpenPrivateKey);
        }

        return new ClaimedSigningService();
    }

    private X509Certificate2 OpenCertificate()
    {
        if (m_identity is null || m_identity.Tier != ESigningTier.PkiCert)
            throw new InvalidOperationException("No certificate is enrolled.");

        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("The certificate store needs Windows.");

        return CertificateStoreKeys.Open(m_identity.KeyReference);
    }

    /// <summary>See <see cref="ICurrentUser.SignPayload"/> — encoding by the key's own kind.</summary>
    public string SignPayload(string payload)
    {
        // A certificate key may not be ECDSA, so it is opened as a general asymmetric key and
        // signed with SignAny.
        if (m_identity?.Tier == ESigningTier.PkiCert)
        {
            using X509Certificate2 certificate = OpenCertificate();

            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException();

            using AsymmetricAlgorithm key = CertificateStoreKeys.OpenPrivateKey(certificate);
            return EcdsaSignatures.SignAny(key, payload);
        }

        using ECDsa ecdsa = OpenPrivateKey();
        return EcdsaSignatures.Sign(ecdsa, payload);
    }

    public ECDsa OpenPrivateKey()
    {
        if (m_identity is null)
            throw new InvalidOperationException("No signing identity is enrolled on this computer.");

        switch (m_identity.Tier)
        {
            case ESigningTier.LocalPassphrase:
                // An unset prompt is a configuration error. A null answer means the user dismissed
                // it and turns into SigningCancelledException.
                string passphrase = (PassphrasePrompt
                    ?? throw new InvalidOperationException("No passphrase prompt is available."))
                    .Invoke($"Unlock the signing key of {m_identity.DisplayName}.")
                    ?? throw new SigningCancelledException();

                try
                {
                    return LocalPassphraseKeyStore.Open(m_identity.KeyReference, passphrase);
                }
                catch (CryptographicException)
                {
                    // Any failure while unsealing, including a corrupt file, is reported as a
                    // wrong passphrase.
                    throw new CryptographicException("Wrong passphrase.");
                }

            case ESigningTier.DpapiCng:
            case ESigningTier.TpmHello:
                if (!OperatingSystem.IsWindows())
                    throw new PlatformNotSupportedException("This signing tier needs Windows.");

                return CngKeyStore.Open(m_identity.KeyReference, m_identity.Tier);

            case ESigningTier.PkiCert:
                // Only ECDSA certificate keys can come back from here. Other key types must go
                // through SignPayload.
                using (X509Certificate2 certificate = OpenCertificate())
                    return certificate.GetECDsaPrivateKey() ??
                        throw new InvalidOperationException(
                            "This certificate's key is not ECDSA; the operation needs SignPayload.");

            default:
                throw new InvalidOperationException($"Signing tier {m_identity.Tier} is not available in this version.");
        }
    }
}
