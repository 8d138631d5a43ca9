namespace PelteRa.Assessment.Core.Versioning;

/// <summary>
/// One signature over a version's manifest. Vetting runs on the signer's side of that
/// boundary: a key is enrolled by a record that names its holder and records a statement
/// that whoever enrolled it checked the person presenting themselves. A vetted
/// enrollment raises neither the tier nor how long anyone should trust the key is theirs
/// — it says somebody checked, and a third party reviewing the signature has the record
/// to judge which checks, if any, were worth that.
/// </summary>
/// <param name="KeyId">
/// Identifies which key produced the signature, by its public part's <c>KeyId</c>.
/// Null where the method has no key to name.
/// </param>
/// <param name="Vetting">
/// How the person requesting the key's issuance presented themselves, recorded at
/// the signer's side. Null where the record predates this field or the method has no
/// enrollment step to record.
/// </param>
public sealed record SignatureRecord(
    string SignerName,
    string Intent,
    DateTimeOffset SignedUtc,
    string Method,
    string Value,
    string? KeyId = null,
    string? Vetting = null);
