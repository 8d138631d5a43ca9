/*
 * Tests the governance rules: capability decisions by user, signing tier, path and time; the
 * holders listed for one path; delegations; waivers; signed waiver decisions judged against the
 * policy history; and the process audit with no policy. A shared policy keeps the defaults,
 * requires tier 2 for review approval and has three grants: an Author scoped to a safety folder
 * with an excluded draft sub-folder, an unscoped Approver, and a Reader whose grant ended a day
 * before Now.
 */
using PelteRa.Assessment.Core.Governance;
using PelteRa.Assessment.Core.Versioning;

namespace PelteRa.Assessment.Core.Tests;

public class GovernanceTests
{
    private static readonly DateTimeOffset Now = new(2025, 6, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Claimed-tier signature given to the delegations and waivers whose own signature these tests
    /// do not check.
    /// </summary>
    private static readonly PolicySignature Unsigned = new("x", SigningTiers.CLAIMED, "k", Now, "sig");

    /// <summary>
    /// Built from the defaults with a with expression, so capabilities, roles and their mappings
    /// come from there and only the requirements and grants are replaced.
    /// </summary>
    private static readonly ProjectPolicy Policy = ProjectPolicy.Defaults() with
    {
        Requirements = new Dictionary<string, PolicyRequirement> { ["review.approve"] = new(MinimumTier: 2) },
        Grants = new[]
        {
            new PolicyGrant("ann", "Ann", new[] { "Author" }, Array.Empty<string>(), Scope: "docs/safety/",
                Excludes: new[] { "docs/safety/draft" }),
            new PolicyGrant("bob", "Bob", new[] { "Approver" }, Array.Empty<string>()),
            new PolicyGrant("carl", "Carl", new[] { "Reader" }, Array.Empty<string>(), ValidUntil: Now.AddDays(-1)),
        },
    };

    /// <summary>
    /// The first case passes a path with backslashes and still falls within the forward-slash
    /// scope.
    /// </summary>
    [Theory]
    [InlineData("ann", 0, "document.edit", "docs\\safety\\a.strdoc", true)]
    [InlineData("ANN", 0, "document.edit", "docs/safety/a.strdoc", true)]        // user ids ignore case
    [InlineData("ann", 0, "document.edit", "docs/safetyplan/a.strdoc", false)]   // a scope is a folder, not a prefix
    [InlineData("ann", 0, "document.edit", "docs/safety/draft/a.strdoc", false)] // carved out by the exclusion
    [InlineData("ann", 0, "review.approve", "docs/safety/a.strdoc", false)]      // the role does not carry it
    [InlineData("bob", 1, "review.approve", "docs/safety/a.strdoc", false)]      // key tier below the requirement
    [InlineData("bob", 2, "review.approve", "docs/safety/a.strdoc", true)]
    [InlineData("carl", 5, "document.read", "docs/safety/a.strdoc", false)]      // the grant has lapsed
    public void PolicyDecidesCapabilityAsItSays(string user, int tier, string capability, string path, bool allowed)
    {
        var decision = PolicyEvaluator.Decide(Policy, user, (ESigningTier)tier, capability, path, Now);

        Assert.Equal(allowed, decision.Allowed);
    }

    [Fact]
    public void EffectivePolicyListsHoldersOfAPlace()
    {
        // The lapsed Reader grant is not listed, and the required tier of 2 comes from the
        // requirement set above.
        var at = EffectivePolicy.At(Policy, "docs/safety/a.strdoc", Now);

        Assert.Equal(new[] { "Ann" }, at.Single(c => c.Capability.Id == "document.edit").Holders.Select(h => h.DisplayName));
        Assert.Equal(2, at.Single(c => c.Capability.Id == "review.approve").RequiredTier);
        Assert.Equal(new[] { "Bob" }, at.Single(c => c.Capability.Id == "baseline.sign").Holders.Select(h => h.DisplayName));
    }

    [Fact]
    public void DelegationStandsOnlyInItsWindowAndWhileTheDelegatorHolds()
    {
        // The delegation runs from a day before Now to a day after, over the docs folder.
        var delegation = new Delegation("D-1", "bob", "Bob", "dave", "Dave", new[] { "review.approve", "policy.edit" },
            "docs", Now.AddDays(-1), Now.AddDays(1), "travel", Now.AddDays(-2), Unsigned);
        var delegations = new[] { delegation };

        Assert.Single(DelegationEvaluator.Covering(Policy, delegations, "dave", "review.approve", "docs/a.strdoc", Now));
        Assert.Empty(DelegationEvaluator.Covering(Policy, delegations, "dave", "review.approve", "src/a.cs", Now));
        // At exactly its end time the delegation no longer covers, so its end is exclusive.
        Assert.Empty(DelegationEvaluator.Covering(Policy, delegations, "dave", "review.approve", "docs/a.strdoc", Now.AddDays(1)));
        Assert.Empty(DelegationEvaluator.Covering(Policy, delegations, "dave", "policy.edit", null, Now));
        // A grant ending at exactly Now already counts as lapsed, and the delegation falls with
        // it.
        var bobLapsed = Policy with { Grants = Policy.Grants.Select(g => g.UserId == "bob" ? g with { ValidUntil = Now } : g).ToList() };
        Assert.Empty(DelegationEvaluator.Covering(bobLapsed, delegations, "dave", "review.approve", "docs/a.strdoc", Now));
    }

    [Fact]
    public void WaiverPastItsExpiryNoLongerHolds()
    {
        // The waiver ends a day after Now and is scoped to docs/other.
        var waiver = new Waiver("W-1", "document.edit", "docs/other", "ann", "Ann", Now.AddDays(-3), "hotfix",
            Now.AddDays(1), false, Unsigned, EWaiverState.Granted);

        Assert.True(WaiverRules.IsActive(waiver, Now));
        Assert.True(WaiverRules.Covers(waiver, "Ann", "document.edit", "docs/other/a.strdoc"));
        // This case fails on the path, which lies outside the waiver's scope.
        Assert.False(WaiverRules.Covers(waiver, "ann", "document.edit", "docs/safety/a.strdoc"));
        // At its expiry time the effective state is Expired, and a revoked waiver is inactive even
        // before expiry.
        Assert.Equal(EWaiverState.Expired, WaiverRules.EffectiveState(waiver, Now.AddDays(1)));
        Assert.False(WaiverRules.IsActive(waiver, Now.AddDays(1)));
        Assert.False(WaiverRules.IsActive(waiver with { State = EWaiverState.Revoked }, Now));
    }

    [Fact]
    public void WaiverDecisionSignedAsGrantedStillStandsOnceConsumed()
    {
        var owner = new PolicyGrant("bob", "Bob", new[] { "Owner" }, Array.Empty<string>());
        // A single policy version, ten days old, in which the deciding user holds the Owner role.
        var history = new PolicyHistory(new[] { new PolicyVersion(Policy with { Grants = new[] { owner } }, Now.AddDays(-10), "v1") });
        var decided = new Waiver("W-1", "document.edit", "docs", "ann", "Ann", Now.AddDays(-3), "hotfix", null, true, Unsigned,
            EWaiverState.Granted, "bob", "Bob", Now.AddDays(-2));
        // The decision is signed over the SHA-256 of the decision payload while the waiver is
        // still Granted.
        var signed = new ClaimedSigningService().Sign(FileHash.Sha256(WaiverRules.DecisionPayload(decided)), "Bob",
            PolicySignatures.WAIVER_INTENT, Now.AddDays(-2));
        var consumed = decided with
        {
            State = EWaiverState.Consumed,
            DecisionSignature = new PolicySignature(signed.SignerName, signed.Method, string.Empty, signed.SignedUtc, signed.Value),
        };

        // The verdict holds after the state moves to Consumed, but not once the scope is changed.
        var verdict = Assert.Single(history.Judge(consumed, new TrustStore()));

        Assert.True(verdict.Ok, verdict.Reason);
        Assert.False(Assert.Single(history.Judge(consumed with { Scope = "src" }, new TrustStore())).Ok);
    }

    // With no policy nobody holds roles, and the audit judges the role rule no more than JudgeSignature does.
    [Fact]
    public void AuditWithoutPolicyReturnsRatherThanThrowsOnARoleRule()
    {
        var rule = new PolicyRequirement(0, RoleDiversity: "Approver");
        var record = DocumentLifecycle.SendForReview(DocumentLifecycle.Initial("docs/a.strdoc", "h1", "ann", Now), "h1", "ann", Now);
        // With the default number of required signers, one claimed signature reaches Approved.
        record = DocumentLifecycle.Approve(record, "h1", "Approver", "Bob", "approve", new ClaimedSigningService(), Now);

        Assert.Equal(EDocumentState.Approved, record.State);
        // The lookup passed to the audit returns null for every query.
        Assert.Empty(ProcessRules.Audit(null, rule, record.Path, record, (_, _) => null));
    }
}
