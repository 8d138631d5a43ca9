/*
 * Defines the notification record, carrying a type, a severity and a dedupe key, together with the
 * enums for notification types and severities.
 */
using PelteRa.Intelligence.Core.Model;
using PelteRa.Intelligence.Matching;

namespace PelteRa.Intelligence.Workflow;

public enum NotificationSeverity { Info, Warning, Priority }

public enum NotificationType
{
    NewHighConfidenceMatch,
    NewKevMatch,
    MaterialEpssIncrease,
    NewExploitEvidence,
    AdvisoryExpandedVersions,
    CveWithdrawn,
    RemediationChanged,
    MissingApplicability,
    CraDeadlineApproaching,
    SourceSyncFailure,
    ParserFailure,
    CacheIntegrityFailure,
}

/// <summary>
/// FindingId and ComponentId are null for source sync, parser and cache integrity failures, which
/// are not tied to a finding.
/// </summary>
public sealed record Notification(
    NotificationType Type,
    NotificationSeverity Severity,
    string? FindingId,
    string? ComponentId,
    string Message,
    string DedupeKey);
