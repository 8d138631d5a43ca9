using System;

namespace PelteRa.Assessment.Core.Versioning;

/// <summary>
/// Signed revocation of an enrolled key.
/// </summary>
public sealed record KeyRevocation(
    string KeyId,
    DateTimeOffset RevokedUtc,
    string RevokedBy,
    string RevokedByKeyId,
    string Reason,
    string Signature)
{
}
