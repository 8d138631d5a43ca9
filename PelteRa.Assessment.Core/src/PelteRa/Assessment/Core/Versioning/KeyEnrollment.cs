using System;
using System.Security.Cryptography;

namespace PelteRa.Assessment.Core.Versioning;

/// <summary>
/// Enrollment record for an author's or signer's public key.
/// </summary>
public sealed record KeyEnrollment(
    string KeyId,
    string UserId,
    string DisplayName,
    string Email,
    string Method,
    string PublicKey,
    DateTimeOffset EnrolledUtc,
    string DeviceLabel,
    string Signature,
    // Defaults to "self-enrolled".
    string Vetting = "self-enrolled",
    // Attestation and issuer fields.
    string? AttestedBy = null,
    DateTimeOffset? AttestedUtc = null,
    string? Attestation = null,
    string? AttestedByKeyId = null,
    string? CertificateChain = null,
    string? IssuedByKeyId = null,
    DateTimeOffset? ExpiresUtc = null,
    string? IssuerSignature = null,
    ClmsIdentityLink? ClmsLink = null,
    string? AttestationEvidence = null)
{
}
