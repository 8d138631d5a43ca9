using System;

namespace PelteRa.Assessment.Core.Versioning;

/// <summary>
/// Trust root entry in a chain; Previous links to the preceding entry.
/// </summary>
public sealed record TrustRoot(
    string KeyId,
    string UserId,
    string DisplayName,
    DateTimeOffset CreatedUtc,
    string? Signature = null,
    string? Reason = null,
    TrustRoot? Previous = null)
{
}
