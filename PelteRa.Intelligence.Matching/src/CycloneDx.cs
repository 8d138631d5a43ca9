using System.Text.Json;

namespace PelteRa.Intelligence.Matching;

/// <summary>One captured CycloneDX element: its type, identity, and raw JSON for re-emission.</summary>
public sealed record CycloneDxEntry(
    string Json, string Type, string? BomRef, string? Name, string? Version,
    string? Group, string? Purl, string? Cpe, string? Description,
    string? Scope, string? License, string? Hashes);

/// <summary>A CycloneDX SBOM split into its non-component envelope (metadata, formulation, …) and the captured <c>components</c>.</summary>
public sealed record CycloneDxSplit(string Envelope, IReadOnlyList<CycloneDxEntry> Components);
