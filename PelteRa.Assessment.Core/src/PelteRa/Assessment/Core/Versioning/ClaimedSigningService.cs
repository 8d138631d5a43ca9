namespace PelteRa.Assessment.Core.Versioning;

/// <summary>
/// A signature recorded against the manifest, with no certificate and no private key.
/// It does not prove who signed, and nothing that reads it displays it as though it did.
///
/// A signer's identity is supplied and is not verified: there is no signing key for the
/// record to name, so there is nothing to verify it against.
///
/// The value is a hash of what was signed together with who signed and for what. Like a
/// plain hash it shows that the contents have not been altered since, and it lets a
/// record that says it was signed be told apart from one that was not.
///
/// It is equally forgeable, because nothing secret goes into it. It proves that the
/// record has not been altered since it was made, not that it was made.
/// </summary>
public sealed class ClaimedSigningService : ISigningService
{
    public const string MethodId = SigningTiers.CLAIMED;

    public string Method => MethodId;

    /// <summary>
    /// The name is trimmed before it is hashed and the same trimmed form is stored, so Verify
    /// recomputes from exactly the text that went into the value. A null intent becomes an empty
    /// string for the same reason.
    /// </summary>
    public SignatureRecord Sign(
        string manifestSha256, string signerName, string intent, DateTimeOffset whenUtc)
    {
        if (string.IsNullOrWhiteSpace(signerName))
        {
            throw new ArgumentException("A signer name is required.", nameof(signerName));
        }

        var who = signerName.Trim();
        var what = intent ?? string.Empty;
        return new SignatureRecord(who, what, whenUtc, MethodId,
            ComputeValue(MethodId, manifestSha256, who, what));
    }

    public bool Verify(string manifestSha256, SignatureRecord signature) =>
        VerifyClaimed(manifestSha256, signature);

    /// <summary>
    /// This recomputes the value from the record's own fields, so any change to the method,
    /// manifest hash, signer or intent makes it fail. Nothing secret is involved, so anyone can
    /// produce a value that passes.
    /// </summary>
    public static bool VerifyClaimed(string manifestSha256, SignatureRecord signature)
    {
        // Records written under the legacy "mock" identifier still verify; the value is
        // computed over the method the record names, so such records keep matching.
        return (signature.Method == MethodId || signature.Method == SigningTiers.LEGACY_MOCK)
            && signature.Value == ComputeValue(signature.Method, manifestSha256,
                signature.SignerName, signature.Intent);
    }

    /// <summary>
    /// The fields are joined with '|' in this fixed order. Changing the order, the separator or the
    /// method text would make every existing record stop verifying.
    /// </summary>
    private static string ComputeValue(
        string method, string manifestSha256, string signer, string intent) =>
        FileHash.Sha256(
            $"{method}|{manifestSha256}|{signer}|{intent}");
}
