using PelteRa.Assessment.Core.Versioning;

namespace PelteRa.Services.Identity;

/// <summary>
/// A short-lived signing key authorised by the current tier's key, with its
/// private key held in protected form.
/// </summary>
public sealed class SessionKey
{
    /// <summary>Fingerprint of the session public key.</summary>
    public string KeyId { get; set; } = string.Empty;

    /// <summary>The KeyId of the enrolment that authorised this session key.</summary>
    public string HolderKeyId { get; set; } = string.Empty;

    public DateTimeOffset IssuedUtc { get; set; }
    public DateTimeOffset ExpiresUtc { get; set; }

    /// <summary>The authorising key's enrolment.</summary>
    public KeyEnrollment? Enrollment { get; set; }

    /// <summary>The session private key in protected form.</summary>
    public string ProtectedPrivateKey { get; set; } = string.Empty;

    /// <summary>
    /// The expiry is exclusive: at exactly ExpiresUtc the key is inactive. A key without an
    /// enrolment is never active.
    /// </summary>
    public bool IsActive(DateTimeOffset nowUtc) => Enrollment is not null && nowUtc < ExpiresUtc;
}
