namespace PelteRa.Interop.Jira;

/// <summary>A Jira account — the verification probe's result and an assignable user.</summary>
public sealed record JiraUser(string AccountId, string DisplayName, string? EmailAddress);
