namespace PelteRa.Intelligence.Matching;

/// <summary>
/// One dated obligation in a CRA reporting chain.
/// </summary>
public sealed record CraDeadline(string Name, System.DateTimeOffset? Due, bool Pending)
{
    /// <summary>
    /// Pending takes precedence: a deadline with a due date still prints as pending while Pending
    /// is true, and a null Due prints as pending even when Pending is false. The "u" format renders
    /// the universal sortable pattern, for example 2024-05-01 14:30:00Z.
    /// </summary>
    public override string ToString() => !Pending && Due is not null
        ? $"{Name}: {Due:u}"
        : $"{Name}: pending";
}

/// <summary>
/// A CRA notification draft. It carries the finding's details, its
/// awareness time, the date a fix became available if known, the three
/// reporting deadlines and the draft text for each step.
/// </summary>
public sealed record CraReportDraft(
    string FindingId,
    string PrimaryId,
    string ComponentId,
    CraTrack Track,
    string ProductName,
    string Title,
    double? Cvss,
    bool Kev,
    string ExploitState,
    string AffectedVersions,
    string TriggerReason,
    System.DateTimeOffset AwarenessUtc,
    System.DateTimeOffset? FixAvailableUtc,
    CraDeadline EarlyWarning,
    CraDeadline Notification,
    CraDeadline FinalReport,
    string EarlyWarningText,
    string NotificationText,
    string FinalReportText);
