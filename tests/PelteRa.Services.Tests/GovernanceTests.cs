using System.Text.RegularExpressions;
using PelteRa.Assessment.Core.Governance;
using PelteRa.Assessment.Core.Versioning;
using PelteRa.Services.Governance;

namespace PelteRa.Services.Tests;

public sealed class GovernanceTests : IDisposable
{
    private readonly RecordsRepo m_repo = new();
    private readonly OtherUser m_owner;
    private readonly OtherUser m_bob;

    public GovernanceTests()
    {
        m_owner = new OtherUser("Olivia", Path.Combine(m_repo.Root, "keys"));
        m_bob = new OtherUser("Bob", Path.Combine(m_repo.Root, "keys"));
        m_repo.Govern(m_owner, (m_bob, "Reader"));
    }

    public void Dispose() => m_repo.Dispose();

    private PolicyDecision BobMay(string capability) => m_repo.Policy.Check(m_repo.Root, m_bob, capability, null);

    /// <summary>
    /// Only the owner edits the policy; the edit takes effect and shows in the effective policy; a policy whose
    /// signing key the trust records no longer hold grants nothing.
    /// </summary>
    [Fact]
    public void Policy_EditedByOwner_EffectivePolicyRead_UnknownSignerRefused()
    {
        Assert.True(m_repo.Policy.Load(m_repo.Root).SignatureOk);
        Assert.False(BobMay("baseline.sign").Allowed);
        Assert.Contains(m_repo.Audit.Load(m_repo.Root).Entries, e => e.Action == ProjectPolicyService.ACTION_ACCESS_DENIED);
        Assert.Throws<PolicyException>(() => m_repo.Govern(m_bob));

        m_repo.Govern(m_owner, (m_bob, "Approver"));
        Assert.True(BobMay("baseline.sign").Allowed);
        EffectiveCapability sign = EffectivePolicy.At(m_repo.Policy.Load(m_repo.Root).Policy!, null)
            .Single(c => c.Capability.Id == "baseline.sign");
        Assert.Contains(sign.Holders, h => h.UserId == "bob");

        File.Delete(Path.Combine(ProjectTrustService.TrustDir(m_repo.Root), "keys", "olivia.json"));
        Assert.False(m_repo.Policy.Load(m_repo.Root).SignatureOk);
        Assert.False(m_repo.Policy.Can(m_repo.Root, m_owner, "baseline.create", null).Allowed);
    }

    /// <summary>A withheld capability is refused until a waiver is granted; a single use is spent, a revoked one ends.</summary>
    [Fact]
    public void Waiver_RequestedGrantedUsedAndRevoked()
    {
        ProjectWaiverService waivers = m_repo.Policy.Waivers;
        Assert.False(BobMay("baseline.create").Allowed);

        Waiver once = waivers.Request(m_repo.Root, m_bob, "baseline.create", null, "release tonight", null, singleUse: true);
        Assert.Throws<PolicyException>(() => waivers.Decide(m_repo.Root, m_bob, once.Id, true, "self"));
        waivers.Decide(m_repo.Root, m_owner, once.Id, true, "agreed");
        Assert.Equal(once.Id, BobMay("baseline.create").WaiverId);
        Assert.Equal(EWaiverState.Consumed, waivers.Consume(m_repo.Root, m_bob, once.Id, "B1")!.State);
        Assert.False(BobMay("baseline.create").Allowed);

        Waiver dated = waivers.Request(m_repo.Root, m_bob, "baseline.create", null, "this week", DateTimeOffset.UtcNow.AddDays(1), singleUse: false);
        waivers.Decide(m_repo.Root, m_owner, dated.Id, true, "agreed");
        Assert.True(BobMay("baseline.create").Allowed);
        waivers.Revoke(m_repo.Root, m_owner, dated.Id, "done early");
        Assert.False(BobMay("baseline.create").Allowed);
    }

    /// <summary>"Verify all seals" covers a sign-off under a waiver only while the waiver was in force: not before the
    /// grant nor after the revocation, but still once it is revoked or has expired later.</summary>
    [Theory]
    [InlineData("sign grant", false)]
    [InlineData("grant revoke sign", false)]
    [InlineData("grant sign revoke", true)]
    [InlineData("grant sign expire", true)]
    public void Verify_SignOffUnderAWaiver_CoveredOnlyWhileInForce(string steps, bool covered)
    {
        ProjectWaiverService waivers = m_repo.Policy.Waivers;
        DateTimeOffset expires = DateTimeOffset.UtcNow.AddSeconds(steps.EndsWith("expire") ? 3 : 3600);
        Waiver w = waivers.Request(m_repo.Root, m_bob, "baseline.sign", null, "release", expires, singleUse: false);
        var versioning = new ProjectVersioningService(m_repo.Trust.SigningFor(m_repo.Root, m_bob));
        BaselineManifest b = versioning.CreateBaseline(m_repo.Root, "B1", "project", new[] { RecordsRepo.DOCUMENT }, m_bob.DisplayName, tag: false);
        foreach (string step in steps.Split(' '))
        {
            if (step == "grant") waivers.Decide(m_repo.Root, m_owner, w.Id, true, "agreed");
            if (step == "revoke") waivers.Revoke(m_repo.Root, m_owner, w.Id, "withdrawn");
            if (step == "sign") versioning.SignBaseline(m_repo.Root, b.Id, "Approver", m_bob.DisplayName, "Approved", waiverId: w.Id);
            if (step == "expire") Thread.Sleep(expires - DateTimeOffset.UtcNow + TimeSpan.FromMilliseconds(100));
        }

        GovernanceReport report = new GovernanceVerifier(m_repo.Audit, m_repo.Trust, m_repo.Policy).Verify(m_repo.Root, Array.Empty<ProjectDocumentRef>(), m_owner);

        Assert.Equal(covered, !report.Lines.Any(l => l.Contains($"under waiver {w.Id}, which does not cover it")));
    }

    /// <summary>A withheld capability is allowed under a delegation until it is revoked; nobody lends what they lack.</summary>
    [Fact]
    public void Delegation_GrantsUntilRevoked()
    {
        ProjectPolicyService service = m_repo.Policy;
        ProjectPolicy policy = service.Load(m_repo.Root).Policy!;
        Assert.Throws<PolicyException>(() => service.Delegations.Create(m_repo.Root, policy, m_bob, "olivia", "Olivia",
            new[] { "baseline.sign" }, null, DateTimeOffset.UtcNow.AddDays(1), null));

        Delegation d = service.Delegations.Create(m_repo.Root, policy, m_owner, "bob", "Bob", new[] { "baseline.create" }, null,
            DateTimeOffset.UtcNow.AddDays(1), "holiday");
        Assert.Equal(d.Id, BobMay("baseline.create").DelegationId);
        service.Delegations.Revoke(m_repo.Root, policy, m_owner, d.Id, "back");
        Assert.False(BobMay("baseline.create").Allowed);
    }

    /// <summary>A policy file changed after signing grants nothing, and only the trust root may replace it.</summary>
    [Fact]
    public void Policy_EditedOnDisk_FailsClosed_OnlyRootReplaces()
    {
        string path = ProjectPolicyService.PolicyPath(m_repo.Root);
        File.WriteAllText(path, Regex.Replace(File.ReadAllText(path), "\"Reader\"(\\s*\\])", "\"Owner\"$1"));
        Assert.NotNull(ProjectPolicy.FromJson(File.ReadAllText(path)));
        Assert.False(m_repo.Policy.Load(m_repo.Root).SignatureOk);
        Assert.False(BobMay("document.read").Allowed);
        Assert.Throws<PolicyException>(() => m_repo.Govern(m_bob));
        m_repo.Govern(m_owner, (m_bob, "Reader"));
        Assert.True(BobMay("document.read").Allowed);
    }

    /// <summary>A policy file that no longer parses is refused, not a crash, and the trust root can still replace it.</summary>
    [Fact]
    public void Policy_UnparseableOnDisk_FailsClosed_RootReplaces()
    {
        File.WriteAllText(ProjectPolicyService.PolicyPath(m_repo.Root), "{\"Grants\":[null]}");
        Assert.False(m_repo.Policy.Load(m_repo.Root).Readable);
        Assert.False(BobMay("document.read").Allowed);
        m_repo.Govern(m_owner, (m_bob, "Reader"));
        Assert.True(BobMay("document.read").Allowed);
    }
}

public sealed class GovernanceRuleTests
{
    /// <summary>A waiver is for one known capability, has a reason, and is single-use or ends in the future.</summary>
    [Theory]
    [InlineData("", "baseline.create", 1)]
    [InlineData("why", "*", 1)]
    [InlineData("why", "no.such", 1)]
    [InlineData("why", "baseline.create", 0)]
    [InlineData("why", "baseline.create", -1)]
    public void Waiver_RequestOutsideRules_Refused(string reason, string capability, int expiresInHours)
    {
        using var repo = new RecordsRepo();
        var bob = new OtherUser("Bob", Path.Combine(repo.Root, "keys"));
        DateTimeOffset? expires = expiresInHours == 0 ? null : DateTimeOffset.UtcNow.AddHours(expiresInHours);
        Assert.Throws<PolicyException>(() => repo.Policy.Waivers.Request(repo.Root, bob, capability, null, reason, expires, singleUse: false));
        Assert.Empty(repo.Policy.Waivers.List(repo.Root));
    }

    /// <summary>A delegation goes to someone else, for a delegable capability, ending within the policy's limit.</summary>
    [Theory]
    [InlineData("bob", "policy.edit", 1)]
    [InlineData("olivia", "baseline.create", 1)]
    [InlineData("bob", "baseline.create", -1)]
    [InlineData("bob", "baseline.create", 91)]
    public void Delegation_OutsideRules_Refused(string delegateId, string capability, int days)
    {
        using var repo = new RecordsRepo();
        var olivia = new OtherUser("Olivia", Path.Combine(repo.Root, "keys"));
        Assert.Throws<PolicyException>(() => repo.Policy.Delegations.Create(repo.Root, null, olivia, delegateId, delegateId,
            new[] { capability }, null, DateTimeOffset.UtcNow.AddDays(days), null));
        Assert.Empty(repo.Policy.Delegations.List(repo.Root));
    }
}
