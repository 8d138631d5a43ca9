namespace PelteRa.Intelligence.Workflow;

/// <summary>
/// CRA reporting timeline counted from awareness:
/// 24 h early warning → 72 h notification → final report after 14 days.
/// </summary>
public sealed record CraDeadlines(DateTimeOffset EarlyWarning, DateTimeOffset Notification, DateTimeOffset FinalReport)
{
    /// <summary>
    /// Awareness at 10:00 on day 1 gives early warning 10:00 day 2, notification 10:00 day 4, final
    /// report 10:00 day 15.
    /// </summary>
    public static CraDeadlines From(DateTimeOffset awareness) =>
        new(awareness + TimeSpan.FromHours(24), awareness + TimeSpan.FromHours(72), awareness + TimeSpan.FromDays(14));
}
