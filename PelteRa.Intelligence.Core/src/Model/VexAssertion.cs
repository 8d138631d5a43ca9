namespace PelteRa.Intelligence.Core.Model;

/// <summary>One vendor statement about an affected product.</summary>
public sealed record VexAssertion(
    string? Cve,
    string? ProductId,
    string? Cpe,
    string? Purl,
    string? Version,
    VexStatus Status,
    string? Justification = null,
    string? Response = null,
    string? Detail = null,
    string? Issuer = null,
    DateTimeOffset? IssuedAt = null,
    DateTimeOffset? ValidUntil = null,
    string? SourceDocument = null);
