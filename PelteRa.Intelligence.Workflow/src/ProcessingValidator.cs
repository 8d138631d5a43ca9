namespace PelteRa.Intelligence.Workflow;

/// <summary>Result of the "a finding is not closed unless each matched component is handled" rule.</summary>
public sealed record ProcessingStatus(bool FullyProcessed, IReadOnlyList<string> Outstanding);

public static class ProcessingValidator
{
    /// <summary>
    /// Returns the processing status of a finding: every matched component must have an approved assessment,
    /// and any component assessed as <see cref="ApplicabilityState.Affected"/> must carry a
    /// remediation path or a justified no-action.
    /// </summary>
    public static ProcessingStatus Evaluate(
        string findingId,
        IEnumerable<string> matchedComponentIds,
        IEnumerable<ApplicabilityAssessment> assessments)
    {
        // Last per component follows input order, so callers must supply assessments oldest first
        // for the latest to win.
        var latest = assessments.Where(a => a.FindingId == findingId)
            .GroupBy(a => a.ComponentId)
            .ToDictionary(g => g.Key, g => g.Last());

        var outstanding = new List<string>();
        // Duplicate component ids are reported once; an empty match list yields fully processed.
        foreach (var componentId in matchedComponentIds.Distinct())
        {
            if (!latest.TryGetValue(componentId, out var assessment))
            {
                outstanding.Add($"{componentId}: no applicability assessment");
                continue;
            }

            // An unapproved latest assessment blocks even if an earlier one was approved.
            if (!assessment.Approved)
            {
                outstanding.Add($"{componentId}: applicability assessment not approved");
                continue;
            }

            if (!IsResolved(assessment))
                outstanding.Add($"{componentId}: affected but no remediation / compensating control / accepted risk / justified no-action");
        }

        return new ProcessingStatus(outstanding.Count == 0, outstanding);
    }

    /// <summary>
    /// Whitespace-only text does not count as a remediation path or justification.
    /// </summary>
    private static bool IsResolved(ApplicabilityAssessment a) => a.Outcome switch
    {
        ApplicabilityState.Affected => !string.IsNullOrWhiteSpace(a.RemediationPath) || !string.IsNullOrWhiteSpace(a.NoActionJustification),
        ApplicabilityState.NotAffected
           or ApplicabilityState.MitigatedByConfiguration
           or ApplicabilityState.MitigatedByCompensatingControl
           or ApplicabilityState.Fixed
           or ApplicabilityState.TemporarilyAccepted
           or ApplicabilityState.FalsePositive
           or ApplicabilityState.Superseded => true,
        _ => false,
    };
}
