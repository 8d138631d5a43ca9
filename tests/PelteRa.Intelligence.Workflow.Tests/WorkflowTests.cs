/*
 * Unit tests for the vulnerability workflow: CRA deadline arithmetic, the applicability state
 * machine and its evidence rules, the notification engine for finding changes, new matches and
 * nearing deadlines, and the validator that decides whether a finding is fully processed across
 * its components. Each test builds its input in place and checks only the returned values.
 */
using PelteRa.Intelligence.Core.Model;
using PelteRa.Intelligence.Matching;
using PelteRa.Intelligence.Workflow;

namespace PelteRa.Intelligence.Workflow.Tests;

public class WorkflowTests
{
    private static readonly DateTimeOffset s_awareness = new(2024, 5, 1, 10, 0, 0, TimeSpan.Zero);

    [Fact]
    public void CraDeadlinesCountFromAwareness()
    {
        // The three expected deadlines are 24 hours, 72 hours and 14 days after the awareness
        // time, and the record is compared as a whole.
        Assert.Equal(new CraDeadlines(new(2024, 5, 2, 10, 0, 0, TimeSpan.Zero), new(2024, 5, 4, 10, 0, 0, TimeSpan.Zero), new(2024, 5, 15, 10, 0, 0, TimeSpan.Zero)),
                     CraDeadlines.From(s_awareness));
    }

    [Theory]
    [InlineData(ApplicabilityState.Unreviewed, ApplicabilityState.Affected, false, "not allowed")]          // needs triage first
    [InlineData(ApplicabilityState.UnderInvestigation, ApplicabilityState.Fixed, false, "not allowed")]
    [InlineData(ApplicabilityState.Superseded, ApplicabilityState.Affected, false, "not allowed")]          // terminal
    [InlineData(ApplicabilityState.Affected, ApplicabilityState.Fixed, false, "remediation path")]
    [InlineData(ApplicabilityState.Affected, ApplicabilityState.MitigatedByCompensatingControl, false, "control")]
    [InlineData(ApplicabilityState.UnderInvestigation, ApplicabilityState.TemporarilyAccepted, false, "review date")]
    [InlineData(ApplicabilityState.UnderInvestigation, ApplicabilityState.NotAffected, true, null)]
    [InlineData(ApplicabilityState.Fixed, ApplicabilityState.Superseded, true, null)]
    public void StateMovesAreCheckedAgainstTableAndEvidence(ApplicabilityState from, ApplicabilityState to, bool ok, string? reason)
    {
        // Rationale, evidence and assessor are filled in every row, so a refusal comes from the
        // move itself or from an outcome-specific field such as a remediation path, a control or a
        // review date.
        var assessment = new ApplicabilityAssessment { Outcome = to, Rationale = "r", Evidence = "e", Assessor = "a" };

        TransitionResult result = ApplicabilityStateMachine.Validate(from, assessment);

        Assert.Equal(ok, result.Ok);
        // Allowed rows pass a null reason; refusals are matched by substring, so the message may
        // carry more text.
        if (reason is not null)
            Assert.Contains(reason, result.Reason);
    }

    [Fact]
    public void JustifiedMoveStillNeedsARationale()
    {
        // Unreviewed to NotAffected passes the table, unlike Unreviewed to Affected, so the
        // missing rationale is the only reason left and both flag and exact message must match.
        TransitionResult result = ApplicabilityStateMachine.Validate(ApplicabilityState.Unreviewed,
            new ApplicabilityAssessment { Outcome = ApplicabilityState.NotAffected, Evidence = "e", Assessor = "a" });
        Assert.Equal(new TransitionResult(false, "NotAffected requires a rationale."), result);
    }

    [Fact]
    public void FindingChangesNotifyOnceEach()
    {
        var before = new CanonicalFinding { PrimaryIdentifier = "CVE-1", CvssWorst = 5.0 };
        var after = new CanonicalFinding { PrimaryIdentifier = "CVE-1", CvssWorst = 9.8, Kev = true, ExploitState = ExploitState.Active, State = FindingState.Withdrawn };
        var engine = new NotificationEngine();

        // The CVSS rise from 5.0 to 9.8 gets no entry of its own; only these four notices are
        // expected, in this order.
        Assert.Equal(new[] { NotificationType.NewKevMatch, NotificationType.NewExploitEvidence, NotificationType.CveWithdrawn, NotificationType.RemediationChanged },
                     engine.ForFindingChange(before, after).Select(n => n.Type));
        // The same engine asked again about the same change returns nothing, so it keeps state
        // between calls and one instance must see all changes it reports on.
        Assert.Empty(engine.ForFindingChange(before, after));
    }

    [Fact]
    public void AmbiguousMatchGetsNoHighConfidenceAlert()
    {
        var candidate = new ProductMatchCandidate { FindingId = "F", ComponentId = "c", Confidence = 0.95, Ambiguous = true };
        Assert.Empty(new NotificationEngine().ForNewMatch(candidate, new CanonicalFinding { FindingId = "F" }));
    }

    [Theory]
    [InlineData(11, true)]
    [InlineData(13, false)]
    [InlineData(-1, false)]   // past deadlines are silent
    public void CraDeadlineAlertsOnlyInsideTheWindow(int hoursAhead, bool alerts)
    {
        // 11 hours ahead alerts, 13 hours ahead and one hour past do not, so the window edge lies
        // between 11 and 13 hours.
        var decision = new CraDecision { FindingId = "F", Status = CraReportingStatus.Due, Deadline = s_awareness.AddHours(hoursAhead) };
        Assert.Equal(alerts, new NotificationEngine().ForCraDeadline(decision, s_awareness).Any());
    }

    [Fact]
    public void AffectedComponentWithoutRemediationKeepsTheFindingOpen()
    {
        var assessments = new[]
        {
            new ApplicabilityAssessment { FindingId = "F", ComponentId = "a", Outcome = ApplicabilityState.Affected, Approved = true },
            new ApplicabilityAssessment { FindingId = "F", ComponentId = "b", Outcome = ApplicabilityState.NotAffected, Approved = true },
        };

        // Component a is affected without remediation, b is settled as not affected, and c has no
        // assessment at all.
        ProcessingStatus status = ProcessingValidator.Evaluate("F", new[] { "a", "b", "c" }, assessments);

        Assert.False(status.FullyProcessed);
        // Each entry is cut to 30 characters, the exact length of both expected texts; a shorter
        // message would make the range throw. Entries follow the order of the component list.
        Assert.Equal(new[] { "a: affected but no remediation", "c: no applicability assessment" }, status.Outstanding.Select(o => o[..30]));
    }
}
