namespace PelteRa.Assessment.Core.Governance;

/// <summary>One grant given or withdrawn, with a summary of it.</summary>
public sealed record GrantChange(bool Given, string UserId, string DisplayName, string Summary);
