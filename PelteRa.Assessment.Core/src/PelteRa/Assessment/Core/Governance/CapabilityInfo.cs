namespace PelteRa.Assessment.Core.Governance;

/// <summary>
/// CapabilityInfo — capability descriptor owned by Governance.
/// </summary>
public sealed record CapabilityInfo(string Id, string Title, string Description, bool ProjectWide = false);
