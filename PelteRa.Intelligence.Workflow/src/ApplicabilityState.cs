namespace PelteRa.Intelligence.Workflow;

/// <summary>Applicability of a finding to a component, as explicit states.</summary>
public enum ApplicabilityState
{
    /// <summary>
    /// Only Unreviewed, PotentiallyApplicable and UnderInvestigation count as unresolved in
    /// ProcessingValidator; Affected needs a remediation path or justification.
    /// </summary>
    Unreviewed,
    PotentiallyApplicable,
    UnderInvestigation,
    Affected,
    NotAffected,
    MitigatedByConfiguration,
    MitigatedByCompensatingControl,
    Fixed,
    TemporarilyAccepted,
    FalsePositive,
    Superseded,
}

/// <summary>Residual risk of a <see cref="ApplicabilityState.TemporarilyAccepted"/> decision.</summary>
public enum ResidualRisk
{
    Unknown,
    None,
    Low,
    Medium,
    High,
}
