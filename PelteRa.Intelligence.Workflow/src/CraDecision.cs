/*
 * Holds one finding-and-component record along the Cyber Resilience Act path: yes/no answers, a
 * trigger, deadline, authority, reporting status and evidence, with no logic of its own.
 */
namespace PelteRa.Intelligence.Workflow;

/// <summary>An explainable Cyber Resilience Act path for a finding or exploit signal.</summary>
public sealed record CraDecision
{
    public string FindingId { get; init; } = string.Empty;
    public string ComponentId { get; init; } = string.Empty;
    /// <summary>
    /// Nullable, so an unanswered question stays distinct from an explicit false.
    /// </summary>
    public bool? TechnicallyAffected { get; init; }
    public bool? RequiresRemediation { get; init; }
    public bool? ActivelyExploited { get; init; }
    public bool? SevereIncident { get; init; }
    public bool? CraNotificationRequired { get; init; }
    public string? Trigger { get; init; }
    public System.DateTimeOffset? Deadline { get; init; }
    public string? Authority { get; init; }
    public CraReportingStatus Status { get; init; }
    public string? Evidence { get; init; }
}
