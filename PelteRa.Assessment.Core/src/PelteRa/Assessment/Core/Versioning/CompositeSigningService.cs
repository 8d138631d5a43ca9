using System.Security.Cryptography;

namespace PelteRa.Assessment.Core.Versioning;

/// <summary>
/// The outcome of judging one signature against the trust knowledge.
/// </summary>
public sealed record SignatureVerdict(bool Ok, string Reason)
{
    /// <summary>
    /// Pass and Fail differ only in Ok; the reason is kept either way so a passing verdict still
    /// says what it was checked against.
    /// </summary>
    public static SignatureVerdict Pass(string reason) => new(true, reason);
    public static SignatureVerdict Fail(string reason) => new(false, reason);
}

/// <summary>
/// A signature is verified differently by each tier, but the decision of
/// whether it STANDS is always the same question - make it once. A finding
/// whose class does not match a signature's tier is disclosed next to the
/// original, never written into it (DV-1.12.1 s.2.13).
/// </summary>
/// <remarks>
/// Takes the evidence, never a document: a project is verifiable - and
/// restorable - without opening it.
/// </remarks>
public sealed class CompositeSigningService : ISigningService
{
    /// <summary>
    /// Used only by Sign and Method; judging never touches it, which is why a placeholder serves
    /// when no signer is supplied.
    /// </summary>
    private readonly ISigningService m_signer;
    private readonly TrustStore m_trust;

    /// <summary>
    /// The trust store is stored as given, so Judge depends on it being present for every keyed
    /// tier.
    /// </summary>
    public CompositeSigningService(ISigningService? signer, TrustStore trust)
    {
        // Verification never needs a session signer; the claim is a placeholder.
        m_signer = signer ?? new ClaimedSigningService();
        m_trust = trust;
    }

    public string Method => m_signer.Method;
    public TrustStore Trust => m_trust;

    public SignatureRecord Sign(string manifestSha256, string signerName, string intent, DateTimeOffset whenUtc)
        => m_signer.Sign(manifestSha256, signerName, intent, whenUtc);

    /// <summary>True only when the signature stands - that it was produced,
    /// intact and attributable. Never merely "the content hash matches".</summary>
    public bool Verify(string manifestSha256, SignatureRecord signature)
        => Judge(manifestSha256, signature).Ok;

    public SignatureVerdict Judge(string manifestSha256, SignatureRecord signature)
    {
        // The tier is decided from the method the record claims, before any key is looked up, so
        // an unknown method fails without touching the trust store.
        var tier = SigningTiers.TierOf(signature.Method);
        if (tier is null)
        {
            // Fail closed: an unknown method is never a pass.
            return SignatureVerdict.Fail($"Signing method '{signature.Method}' is not known to this version and cannot be checked.");
        }

        // A claimed signature involves no key, so it is judged here and never reaches key lookup
        // or the name and method checks below.
        if (tier == ESigningTier.Claimed)
        {
            return ClaimedSigningService.VerifyClaimed(manifestSha256, signature)
                ? SignatureVerdict.Pass("Recorded name and intent agree with the content hash (no key involved).")
                : SignatureVerdict.Fail("The recorded value does not match the content hash, signer and intent.");
        }

        // A keyed tier with no key id cannot be looked up, so it fails before Find and Validity
        // are asked about an empty id.
        if (string.IsNullOrEmpty(signature.KeyId))
        {
            return SignatureVerdict.Fail($"A {SigningTiers.Label(tier.Value)} signature must name the key it was made with.");
        }
        // Key may be null here; Validity returning Unknown covers that case, so the null-forgiving
        // use below relies on the switch having returned first for every non-valid state.
        var key = m_trust.Find(signature.KeyId);
        var validity = m_trust.Validity(signature.KeyId, signature.SignedUtc);
        // Validity is judged at the signature's own time, so a key revoked or expired later still
        // lets earlier signatures stand, and one enrolled later never backs an older one.
        switch (validity)
        {
            case EKeyValidity.Unknown:
                return SignatureVerdict.Fail($"Key {signature.KeyId} is not enrolled in this project.");
            case EKeyValidity.NotYetEnrolled:
                return SignatureVerdict.Fail($"Key {signature.KeyId} was enrolled after this signature was made.");
            case EKeyValidity.Revoked:
                return SignatureVerdict.Fail($"Key {signature.KeyId} had been revoked when this signature was made.");
            case EKeyValidity.Expired:
                return SignatureVerdict.Fail($"Session key {signature.KeyId} had expired when this signature was made.");
        }
        // A key enrolled for one method is not accepted for a signature claiming another, even if
        // the bytes would verify.
        if (key!.Method != signature.Method)
        {
            return SignatureVerdict.Fail($"Key {signature.KeyId} is enrolled as {key.Method}, not {signature.Method}.");
        }
        // Enrolled material only is dispositive: the name a record carries is
        // never read when verifying.
        if (!string.Equals(key.DisplayName, signature.SignerName, StringComparison.Ordinal))
        {
            return SignatureVerdict.Fail($"Key {signature.KeyId} is enrolled to '{key.DisplayName}', not '{signature.SignerName}'.");
        }

        // The payload is rebuilt from the record's fields; any field changed after signing alters
        // the bytes and the check below fails.
        var payload = EcdsaSignatures.SignOffPayload(signature.Method, manifestSha256,
            signature.SignerName, signature.Intent, signature.SignedUtc, signature.KeyId);

        // Certificate signatures are checked with the certificate carried in the signature, then
        // its chain is judged against the enrolled chain, not the enrolled public key.
        if (tier == ESigningTier.PkiCert)
        {
            if (!PkiCertSignatures.Verify(signature.Value, payload, signature.KeyId,
                out var certificate, out var certFailure))
            {
                return SignatureVerdict.Fail(certFailure);
            }
            // Chain trust is judged against the enrolled chain as of the
            // signing time.
            var (chain, why) = PkiCertSignatures.JudgeChain(
                certificate!,
                PkiCertSignatures.ImportChain(key.CertificateChain),
                signature.SignedUtc);
            // Only Untrusted fails; any other chain outcome passes, and its explanation is carried
            // into the verdict text.
            if (chain == EChainTrust.Untrusted)
            {
                return SignatureVerdict.Fail("The certificate's chain could not be trusted as of the signing time: " + why + ".");
            }
            var assurance = SigningTiers.Assurance(signature.Method, m_trust.EffectiveVetting(key));
            return SignatureVerdict.Pass(
                $"Verified with certificate {certificate!.Subject}, {why} ({assurance}).");
        }

        // Every remaining keyed tier is checked as ECDSA against the enrolled public key; the
        // imported key is disposed when Judge returns.
        using var candidate = EcdsaSignatures.ImportPublicKey(key.PublicKey);
        return EcdsaSignatures.Verify(candidate, payload, signature.Value)
            ? SignatureVerdict.Pass($"Verified with key {signature.KeyId} ({SigningTiers.Assurance(signature.Method, m_trust.EffectiveVetting(key))}).")
            : SignatureVerdict.Fail($"The signature does not verify with key {signature.KeyId}.");
    }
}
