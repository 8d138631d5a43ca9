/*
 * Turns finding changes, new product matches, missing assessments, CRA deadlines and source,
 * parser or cache failures into notifications, and every one passes through the private Emit step.
 * Emit asks the INotificationLog to register the dedupe key and yields a notification only when
 * that key is new, so a repeated event with the same key stays silent. Registration is lazy: a key
 * is registered only when the caller enumerates the returned sequence, and a second enumeration
 * yields nothing because the key is already taken. NotificationOptions supplies the EPSS,
 * match-confidence and CRA-window thresholds.
 */
using PelteRa.Intelligence.Core.Model;
using PelteRa.Intelligence.Matching;

namespace PelteRa.Intelligence.Workflow;

/// <summary>Persistent deduplication of emitted notifications.</summary>
public interface INotificationLog
{
    /// <summary>Returns true if the key is new (and registers it), false if already seen.</summary>
    bool Register(string dedupeKey);
}

public sealed class InMemoryNotificationLog : INotificationLog
{
    /// <summary>
    /// Ordinal comparison, so keys that differ only in case are treated as distinct.
    /// </summary>
    private readonly HashSet<string> m_seen = new(StringComparer.Ordinal);

    /// <summary>
    /// HashSet.Add returns false for a key already present, which matches the Register contract of
    /// "true only if new".
    /// </summary>
    public bool Register(string dedupeKey) => m_seen.Add(dedupeKey);
}

/// <summary>
/// Thresholds for material-change notifications. Defaults: EPSS increase ≥ 0.1 is
/// material, ≥ 0.8 confidence is a "high-confidence" match, and CRA deadlines are surfaced within 12 hours.
/// </summary>
public sealed class NotificationOptions
{
    /// <summary>
    /// Compared with the raw difference of after minus before, with a missing score counted as 0.
    /// </summary>
    public double EpssIncreaseThreshold { get; init; } = 0.1;

    /// <summary>
    /// Inclusive lower bound on candidate confidence; ambiguous candidates never qualify, whatever
    /// their confidence.
    /// </summary>
    public double HighConfidenceMatch { get; init; } = 0.8;

    /// <summary>
    /// A Due deadline 10 hours away is surfaced, while one 13 hours away is not yet surfaced.
    /// </summary>
    public TimeSpan CraDeadlineWindow { get; init; } = TimeSpan.FromHours(12);
}

public sealed class NotificationEngine
{
    private readonly INotificationLog m_log;

    private readonly NotificationOptions m_options;

    /// <summary>
    /// Without a supplied log, each engine gets its own in-memory set, so deduplication then holds
    /// only within that engine instance.
    /// </summary>
    public NotificationEngine(INotificationLog? log = null, NotificationOptions? options = null)
    {
        m_log = log ?? new InMemoryNotificationLog();
        m_options = options ?? new NotificationOptions();
    }

    public IEnumerable<Notification> ForFindingChange(CanonicalFinding before, CanonicalFinding after)
    {
        // Fires only on the false-to-true transition, and the key holds just the identifier, so a
        // finding that leaves KEV and rejoins it is not announced again by the same log.
        if (!before.Kev && after.Kev)
            foreach (var n in Emit(NotificationType.NewKevMatch, NotificationSeverity.Priority, after.PrimaryIdentifier, null,
                $"{after.PrimaryIdentifier} newly reported as exploited (KEV).", $"kev:{after.PrimaryIdentifier}"))
                yield return n;

        // Example: 0.05 to 0.2 gives 0.15 ≥ 0.1 and fires, and null to 0.1 counts as 0 to 0.1 and
        // fires too. Because the key includes the new score, each distinct new score can notify
        // once.
        if ((after.EpssScore ?? 0) - (before.EpssScore ?? 0) >= m_options.EpssIncreaseThreshold)
            foreach (var n in Emit(NotificationType.MaterialEpssIncrease, NotificationSeverity.Warning, after.PrimaryIdentifier, null,
                $"EPSS for {after.PrimaryIdentifier} increased from {before.EpssScore} to {after.EpssScore}.", $"epss:{after.PrimaryIdentifier}:{after.EpssScore}"))
                yield return n;

        // Only the move out of ExploitState.None notifies; a change between two non-None states
        // does not.
        if (after.ExploitState != ExploitState.None && before.ExploitState == ExploitState.None)
            foreach (var n in Emit(NotificationType.NewExploitEvidence, NotificationSeverity.Priority, after.PrimaryIdentifier, null,
                $"New exploitation evidence for {after.PrimaryIdentifier}.", $"exploit:{after.PrimaryIdentifier}"))
                yield return n;

        // Fires when any range in after is absent from before according to Contains; removals
        // alone never fire. The key omits the ranges, so later expansions of the same finding are
        // suppressed by the log.
        if (after.AffectedRanges.Any(r => !before.AffectedRanges.Contains(r)))
            foreach (var n in Emit(NotificationType.AdvisoryExpandedVersions, NotificationSeverity.Warning, after.PrimaryIdentifier, null,
                $"{after.PrimaryIdentifier} affected-version range expanded.", $"advrange:{after.PrimaryIdentifier}"))
                yield return n;

        // Reported once per identifier, when the state first becomes Withdrawn.
        if (before.State != FindingState.Withdrawn && after.State == FindingState.Withdrawn)
            foreach (var n in Emit(NotificationType.CveWithdrawn, NotificationSeverity.Info, after.PrimaryIdentifier, null,
                $"{after.PrimaryIdentifier} has been withdrawn.", $"withdrawn:{after.PrimaryIdentifier}"))
                yield return n;

        // Any change in CvssWorst, up or down, is emitted under RemediationChanged; the key
        // carries the new value, so each new value notifies once.
        if (before.CvssWorst != after.CvssWorst)
            foreach (var n in Emit(NotificationType.RemediationChanged, NotificationSeverity.Info, after.PrimaryIdentifier, null,
                $"{after.PrimaryIdentifier} severity changed.", $"severity:{after.PrimaryIdentifier}:{after.CvssWorst}"))
                yield return n;
    }

    public IEnumerable<Notification> ForNewMatch(ProductMatchCandidate candidate, CanonicalFinding finding)
    {
        // This check and the KEV check are independent, so a KEV finding still yields its KEV
        // notification when the match is low-confidence or ambiguous.
        if (candidate.Confidence >= m_options.HighConfidenceMatch && !candidate.Ambiguous)
            foreach (var n in Emit(NotificationType.NewHighConfidenceMatch, NotificationSeverity.Warning, candidate.FindingId, candidate.ComponentId,
                $"New match: {finding.PrimaryIdentifier} ↔ {candidate.ComponentId} ({candidate.VersionResult}).", $"match:{candidate.FindingId}:{candidate.ComponentId}"))
                yield return n;

        // The kevmatch key prefix differs from the kev prefix in ForFindingChange, so both
        // notifications can be emitted for one finding.
        if (finding.Kev)
            foreach (var n in Emit(NotificationType.NewKevMatch, NotificationSeverity.Priority, candidate.FindingId, candidate.ComponentId,
                $"KEV-listed {finding.PrimaryIdentifier} matches supported product {candidate.ComponentId}.", $"kevmatch:{candidate.FindingId}:{candidate.ComponentId}"))
                yield return n;
    }

    public IEnumerable<Notification> ForMissingApplicability(string findingId, string componentId) =>
        Emit(NotificationType.MissingApplicability, NotificationSeverity.Warning, findingId, componentId,
            $"{componentId} matches {findingId} but has no applicability assessment.", $"missapp:{findingId}:{componentId}");

    /// <summary>
    /// Only Due decisions with a deadline qualify. The window is inclusive at both ends, an overdue
    /// deadline produces nothing, and the key includes the deadline in round-trip format, so a
    /// moved deadline notifies again.
    /// </summary>
    public IEnumerable<Notification> ForCraDeadline(CraDecision decision, DateTimeOffset now)
    {
        if (decision.Status != CraReportingStatus.Due || decision.Deadline is not { } deadline)
            return Array.Empty<Notification>();

        return deadline - now <= m_options.CraDeadlineWindow && deadline >= now
            ? Emit(NotificationType.CraDeadlineApproaching, NotificationSeverity.Priority, decision.FindingId, decision.ComponentId,
                $"CRA reporting deadline for {decision.FindingId} at {deadline:u}.", $"cradl:{decision.FindingId}:{decision.ComponentId}:{deadline:O}")
            : Array.Empty<Notification>();
    }

    /// <summary>
    /// The key uses the message's hash code, so a different failure message for the same source
    /// gives a new key.
    /// </summary>
    public IEnumerable<Notification> ForSyncFailure(string sourceId, string message) =>
        Emit(NotificationType.SourceSyncFailure, NotificationSeverity.Warning, null, null,
            $"Source '{sourceId}' sync failed: {message}", $"syncfail:{sourceId}:{message.GetHashCode()}");

    public IEnumerable<Notification> ForParserFailure(string sourceId, string externalId) =>
        Emit(NotificationType.ParserFailure, NotificationSeverity.Warning, null, null,
            $"Parser failed for {sourceId}/{externalId}.", $"parsefail:{sourceId}:{externalId}");

    public IEnumerable<Notification> ForCacheIntegrityFailure(string detail) =>
        Emit(NotificationType.CacheIntegrityFailure, NotificationSeverity.Priority, null, null,
            $"Cache integrity check failed: {detail}", $"integrity:{detail.GetHashCode()}");

    /// <summary>
    /// Because this is an iterator, Register runs only when the result is enumerated, and that is
    /// what makes every public method defer registration.
    /// </summary>
    private IEnumerable<Notification> Emit(NotificationType type, NotificationSeverity severity,
        string? findingId, string? componentId, string message, string dedupeKey)
    {
        // Register both checks and records the key, so the first enumeration claims it and any
        // later one yields nothing.
        if (m_log.Register(dedupeKey))
            yield return new Notification(type, severity, findingId, componentId, message, dedupeKey);
    }
}
