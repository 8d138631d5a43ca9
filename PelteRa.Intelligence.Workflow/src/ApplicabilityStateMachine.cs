/*
 * Checks whether an applicability assessment may move a finding from its current state to the
 * outcome it records. Validate lets unchanged states and any move to Superseded through at once.
 * It then looks up the target in a fixed transition table. Next it applies the documentation rules
 * for the target in a set order, returning the first failure as a reason. RequiresJustification is
 * the shared test for which targets need a rationale, evidence and an assessor. Nothing is stored
 * between calls, and the table is built once and only read.
 */
using System.Collections.Generic;
using PelteRa.Intelligence.Core.Model;

namespace PelteRa.Intelligence.Workflow;

/// <summary>The recorded outcome of assessing a single finding's applicability to a component.</summary>
public sealed record ApplicabilityAssessment
{
    public string FindingId { get; init; } = string.Empty;
    public string ComponentId { get; init; } = string.Empty;
    /// <summary>
    /// Outcome is the target state that Validate checks against the current state, which is passed
    /// in separately.
    /// </summary>
    public ApplicabilityState Outcome { get; init; }
    public string? Assessor { get; init; }
    public string? Approver { get; init; }
    public string? Rationale { get; init; }
    public string? Evidence { get; init; }
    public string? AffectedVersions { get; init; }
    public string? CompensatingControls { get; init; }
    public string? RemediationPath { get; init; }
    public string? NoActionJustification { get; init; }
    public ResidualRisk ResidualRisk { get; init; }
    public string? ReassessmentTrigger { get; init; }
    /// <summary>
    /// Only checked for presence, and only when Outcome is TemporarilyAccepted; any non-null date
    /// passes.
    /// </summary>
    public System.DateTimeOffset? ReviewDate { get; init; }
    public bool Approved { get; init; }
}

/// <summary>The outcome of validating an intended applicability transition.</summary>
public sealed record TransitionResult(bool Ok, string? Reason = null);

/// <summary>Enforces that applicability transitions carry the evidence their target state demands.</summary>
public static class ApplicabilityStateMachine
{
    /// <summary>
    /// Maps each source state to the targets it may move to, and a source absent from the map
    /// permits no moves. Fixed, NotAffected and FalsePositive can only be reopened to Affected.
    /// Superseded maps to an empty set, so once there only Superseded itself passes Validate,
    /// through the earlier checks.
    /// </summary>
    private static readonly IReadOnlyDictionary<ApplicabilityState, HashSet<ApplicabilityState>> s_allowed =
        new Dictionary<ApplicabilityState, HashSet<ApplicabilityState>>
        {
            [ApplicabilityState.Unreviewed] = new()
            { ApplicabilityState.PotentiallyApplicable, ApplicabilityState.UnderInvestigation, ApplicabilityState.NotAffected, ApplicabilityState.FalsePositive },
            [ApplicabilityState.PotentiallyApplicable] = new()
            { ApplicabilityState.UnderInvestigation, ApplicabilityState.Affected, ApplicabilityState.NotAffected, ApplicabilityState.FalsePositive, ApplicabilityState.MitigatedByConfiguration, ApplicabilityState.MitigatedByCompensatingControl },
            [ApplicabilityState.UnderInvestigation] = new()
            { ApplicabilityState.Affected, ApplicabilityState.NotAffected, ApplicabilityState.FalsePositive, ApplicabilityState.MitigatedByConfiguration, ApplicabilityState.MitigatedByCompensatingControl, ApplicabilityState.TemporarilyAccepted },
            [ApplicabilityState.Affected] = new()
            { ApplicabilityState.Fixed, ApplicabilityState.MitigatedByConfiguration, ApplicabilityState.MitigatedByCompensatingControl, ApplicabilityState.TemporarilyAccepted },
            [ApplicabilityState.MitigatedByConfiguration] = new()
            { ApplicabilityState.Fixed, ApplicabilityState.Affected },
            [ApplicabilityState.MitigatedByCompensatingControl] = new()
            { ApplicabilityState.Fixed, ApplicabilityState.Affected },
            [ApplicabilityState.TemporarilyAccepted] = new()
            { ApplicabilityState.Affected, ApplicabilityState.Fixed, ApplicabilityState.MitigatedByConfiguration, ApplicabilityState.MitigatedByCompensatingControl },
            [ApplicabilityState.Fixed] = new() { ApplicabilityState.Affected },
            [ApplicabilityState.NotAffected] = new() { ApplicabilityState.Affected },
            [ApplicabilityState.FalsePositive] = new() { ApplicabilityState.Affected },
            [ApplicabilityState.Superseded] = new(),
        };

    /// <summary>
    /// States a transition into which must carry a rationale, evidence and an assessor.
    /// </summary>
    public static bool RequiresJustification(ApplicabilityState s) =>
        s is ApplicabilityState.Affected
            or ApplicabilityState.NotAffected or ApplicabilityState.FalsePositive
            or ApplicabilityState.MitigatedByConfiguration or ApplicabilityState.MitigatedByCompensatingControl
            or ApplicabilityState.TemporarilyAccepted or ApplicabilityState.Fixed;

    /// <summary>
    /// Validates the intended transition from <paramref name="from"/> to
    /// <paramref name="to"/>.<see cref="ApplicabilityAssessment.Outcome"/>.
    /// </summary>
    public static TransitionResult Validate(ApplicabilityState from, ApplicabilityAssessment to)
    {
        var target = to.Outcome;

        // A repeated state passes without any documentation check, even for a state that would
        // need one when first entered.
        if (target == from)
            return new TransitionResult(true);

        // Superseded is accepted from every source state before the table is consulted, and it
        // needs no rationale or other field.
        if (target == ApplicabilityState.Superseded)
            return new TransitionResult(true);

        // For example, PotentiallyApplicable to Fixed fails here because Fixed is not in that
        // state's set, while Affected to Fixed goes on to the field checks.
        if (!s_allowed.TryGetValue(from, out var allowed) || !allowed.Contains(target))
            return new TransitionResult(false, $"Transition {from} → {target} is not allowed.");

        if (RequiresJustification(target))
        {
            // The fields are checked in this order, so only the first missing one is reported. A
            // value made only of whitespace counts as missing.
            if (string.IsNullOrWhiteSpace(to.Rationale))
                return new TransitionResult(false, $"{target} requires a rationale.");
            if (string.IsNullOrWhiteSpace(to.Evidence))
                return new TransitionResult(false, $"{target} requires evidence.");
            if (string.IsNullOrWhiteSpace(to.Assessor))
                return new TransitionResult(false, $"{target} requires an assessor.");
        }

        // Per-target checks come after the shared justification checks, so TemporarilyAccepted
        // needs a review date on top of a rationale, evidence and an assessor.
        if (target == ApplicabilityState.TemporarilyAccepted)
        {
            if (to.ReviewDate is null)
                return new TransitionResult(false, "Temporary acceptance requires a review date.");
        }

        if (target == ApplicabilityState.MitigatedByCompensatingControl
            && string.IsNullOrWhiteSpace(to.CompensatingControls))
        {
            return new TransitionResult(false, "A compensating-control mitigation requires the control to be documented.");
        }

        // Tracing Affected to Fixed with rationale, evidence and assessor set but a blank
        // RemediationPath: the table and justification checks pass, and this returns the
        // remediation-path failure.
        if (target == ApplicabilityState.Fixed && string.IsNullOrWhiteSpace(to.RemediationPath))
        {
            return new TransitionResult(false, "A fixed conclusion requires a remediation path.");
        }

        // Reached only when every check that applies to the target has passed.
        return new TransitionResult(true);
    }
}
