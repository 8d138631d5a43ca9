using System.Security.Cryptography;

namespace PelteRa.Assessment.Core.Versioning;

/// <summary>One named ECDSA key that signs and verifies. The verify side looks up a public key by its key id.
/// By default only this service's own key id is found, and it maps to the public half of the private key.</summary>
public sealed class KeyedSigningService : ISigningService
{
    private readonly Func<ECDsa> m_openPrivateKey;
    private readonly Func<string, ECDsa?> m_resolvePublicKey;

    /// <summary>Throws when the method is not a keyed signing method.</summary>
    public KeyedSigningService(string method, string keyId, string vetting, Func<ECDsa> openPrivateKey, Func<string, ECDsa?>? resolvePublicKey = null)
    {
        if (!SigningTiers.IsKeyed(method))
        {
            throw new ArgumentException($"'{method}' is not a keyed signing method.", nameof(method));
        }

        Method = method;
        KeyId = keyId;
        Vetting = vetting;
        m_openPrivateKey = openPrivateKey;
        // Without a resolver, only this service's own key id resolves, to a fresh public-only copy
        // of the private key; any other id verifies false.
        m_resolvePublicKey = resolvePublicKey ?? (id => id == KeyId ? PublicHalf() : null);
    }

    public string Method { get; }

    public string KeyId { get; }

    public string Vetting { get; }

    public SignatureRecord Sign(string manifestSha256, string signerName, string intent, DateTimeOffset whenUtc)
    {
        if (string.IsNullOrWhiteSpace(signerName))
        {
            throw new ArgumentException("A signer name is required.", nameof(signerName));
        }

        // The trimmed name, defaulted intent and UTC time are both signed and stored, so Verify
        // rebuilds the identical payload from the record alone.
        var name = signerName.Trim();
        var note = intent ?? string.Empty;
        // Normalising to UTC keeps the payload the same whatever offset the caller passed, e.g.
        // 10:00+02:00 signs as 08:00Z.
        var when = whenUtc.ToUniversalTime();
        var payload = EcdsaSignatures.SignOffPayload(Method, manifestSha256, name, note, when, KeyId);

        // The private key is opened per signature and disposed straight after, so nothing holds it
        // between calls.
        using var key = m_openPrivateKey();
        return new SignatureRecord(name, note, when, Method, EcdsaSignatures.Sign(key, payload), KeyId, Vetting);
    }

    public bool Verify(string manifestSha256, SignatureRecord signature)
    {
        // A signature made by a different method, or with no key named, is not ours to judge — it is
        // proven elsewhere, or not at all.
        if (signature.Method != Method || string.IsNullOrEmpty(signature.KeyId))
        {
            return false;
        }

        // The resolved key is disposed after use, so a resolver must hand out a new instance each
        // call rather than a shared one.
        using var key = m_resolvePublicKey(signature.KeyId);
        if (key is null)
        {
            return false;
        }

        var payload = EcdsaSignatures.SignOffPayload(
            signature.Method, manifestSha256, signature.SignerName, signature.Intent, signature.SignedUtc, signature.KeyId);

        return EcdsaSignatures.Verify(key, payload, signature.Value);
    }

    private ECDsa PublicHalf()
    {
        // Only the exported public half outlives this call; the private key opened here is
        // disposed on return.
        using var key = m_openPrivateKey();
        return EcdsaSignatures.ImportPublicKey(EcdsaSignatures.ExportPublicKey(key));
    }
}
