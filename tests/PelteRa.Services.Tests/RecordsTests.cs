/*
 * Tests the governance records kept in a project's git repository: baseline seals, document
 * approvals, pending multi-signer signatures and the sole-contributor rule. RecordsRepo gives each
 * test a fresh repository holding one document. Each test then enrols its signer in that project's
 * trust records through ProjectTrustService and builds the versioning or lifecycle service from
 * the signing that ProjectTrustService.SigningFor returns. Two of the tests use this machine's
 * enrolled identity and remove it at their end. The others use OtherUser, whose key is kept under
 * the repository's own folder and is deleted along with it.
 */
using LibGit2Sharp;
using PelteRa.Assessment.Core.Governance;
using PelteRa.Assessment.Core.Versioning;
using PelteRa.Services.Governance;
using PelteRa.Services.Identity;

namespace PelteRa.Services.Tests;

/// <summary>A git repository holding one project document, removed afterwards.</summary>
public sealed class RecordsRepo : IDisposable
{
    /// <summary>
    /// Each instance gets its own temporary repository, so tests never see each other's records.
    /// </summary>
    public RecordsRepo()
    {
        Root = Directory.CreateTempSubdirectory("peltera-records-").FullName;
        Repository.Init(Root);
        Directory.CreateDirectory(Path.Combine(Root, "P"));
        File.WriteAllText(DocumentPath, "<Document>hazard log</Document>");
    }

    /// <summary>
    /// DOCUMENT is the repository-relative name that the services key their records by.
    /// DocumentPath is the same file as an absolute path, and the two are passed together.
    /// </summary>
    public const string DOCUMENT = "P/doc.strdoc";
    public string Root { get; }
    public string DocumentPath => Path.Combine(Root, "P", "doc.strdoc");
    /// <summary>
    /// One audit service is shared by the whole repository. Trust and Policy build a new service on
    /// each access, but always over this same Audit, so any entry one of them writes shows up in
    /// Audit.Load.
    /// </summary>
    public ProjectAuditService Audit { get; } = new();
    public ProjectTrustService Trust => new(Audit);
    public ProjectPolicyService Policy => new(Audit, Trust);

    /// <summary>Saves a policy granting <paramref name="owner"/> the Owner role and each other person the given role.</summary>
    public ProjectPolicy Govern(ICurrentUser owner, params (ICurrentUser User, string Role)[] others)
    {
        // Prepend puts the owner's grant first. Each other person gets exactly their one role and
        // an empty second list. For example, Govern(owner, (ada, "Reviewer")) yields two grants:
        // Owner for owner, then Reviewer for ada.
        var grants = others.Select(o => new PolicyGrant(o.User.UserId, o.User.DisplayName, new[] { o.Role }, Array.Empty<string>()))
            .Prepend(new PolicyGrant(owner.UserId, owner.DisplayName, new[] { "Owner" }, Array.Empty<string>()));
        // Only Grants is replaced; every other policy setting keeps its Defaults value.
        return Policy.Save(Root, ProjectPolicy.Defaults() with { Grants = grants.ToList() }, owner);
    }

    public void Dispose()
    {
        // Directory.Delete refuses read-only files on Windows, and git writes its object files
        // that way, so every file is made writable first.
        foreach (var file in Directory.EnumerateFiles(Root, "*", SearchOption.AllDirectories))
            File.SetAttributes(file, FileAttributes.Normal);
        Directory.Delete(Root, recursive: true);
    }
}

/// <summary>
/// Shares a collection with IdentityTests because MachineIdentity.Enrol overwrites the machine's
/// single identity.
/// </summary>
[Collection(MachineIdentity.NAME)]
public sealed class RecordsTests
{
    /// <summary>
    /// The policy's baseline.create and baseline.sign admit the owner; the baseline is sealed, signed with the
    /// passphrase key and verifies; a seal signed by a key the project's trust records do not hold is refused.
    /// </summary>
    [Fact]
    public void Baseline_CreatedAndSigned_StrangerSignatureRefused()
    {
        using var repo = new RecordsRepo();
        ICurrentUser owner = MachineIdentity.Enrol("Olivia");
        // With no others passed, the owner is the only person the policy grants anything to.
        repo.Govern(owner);
        Assert.True(repo.Policy.Check(repo.Root, owner, "baseline.create", null).Allowed);
        Assert.True(repo.Policy.Check(repo.Root, owner, "baseline.sign", null).Allowed);

        var versioning = new ProjectVersioningService(repo.Trust.SigningFor(repo.Root, owner));
        BaselineManifest created = versioning.CreateBaseline(repo.Root, "B1", "project", new[] { RecordsRepo.DOCUMENT }, owner.DisplayName);
        // The owner is added to the project's trust records after the baseline is created but
        // before it is signed. The stranger below is never added, and that is the difference that
        // verification reports.
        repo.Trust.EnsureEnrolled(repo.Root, owner);
        BaselineManifest signed = versioning.SignBaseline(repo.Root, created.Id, "Approver", owner.DisplayName, "Approved");
        Assert.True(signed.IsSigned);
        Assert.Single(signed.Files);
        // Verification goes through a new service instance, so it relies only on what was written
        // to the repository.
        Assert.True(new ProjectVersioningService(repo.Trust.SigningFor(repo.Root, owner)).VerifyBaseline(repo.Root, created.Id).Ok);

        var stranger = new OtherUser("Mallory", Path.Combine(repo.Root, "keys"));
        BaselineManifest other = versioning.CreateBaseline(repo.Root, "B2", "project", new[] { RecordsRepo.DOCUMENT }, stranger.DisplayName);
        // Signing itself succeeds with a key the project does not know. The refusal only happens
        // when the seal is verified.
        new ProjectVersioningService(repo.Trust.SigningFor(repo.Root, stranger)).SignBaseline(repo.Root, other.Id, "Approver", stranger.DisplayName, "Approved");
        IntegrityReport report = new ProjectVersioningService(repo.Trust.SigningFor(repo.Root, owner)).VerifyBaseline(repo.Root, other.Id);
        Assert.False(report.SignaturesOk);
        // A baseline carries one signature here, so Single holds, and its reason names the missing
        // enrolment.
        Assert.Contains("not enrolled", report.Signatures.Single().Reason);
        // Clears the identity enrolled above, so later tests in the collection start with none.
        SigningIdentityManager.Remove();
    }

    /// <summary>A document sent for review and approved with the passphrase key; an edit afterwards voids the approval.</summary>
    [Fact]
    public void Document_SentForReviewAndApproved_EditVoidsApproval()
    {
        using var repo = new RecordsRepo();
        ICurrentUser user = MachineIdentity.Enrol("Ada");
        repo.Trust.EnsureEnrolled(repo.Root, user);
        var lifecycle = new DocumentLifecycleService(repo.Trust.SigningFor(repo.Root, user), repo.Audit);

        // Lifecycle order is Draft, then InReview on SendForReview, then Approved once the single
        // required signature is in.
        Assert.Equal(EDocumentState.InReview, lifecycle.SendForReview(repo.Root, RecordsRepo.DOCUMENT, repo.DocumentPath, user.DisplayName).State);
        Assert.Equal(EDocumentState.Approved, lifecycle.Approve(repo.Root, RecordsRepo.DOCUMENT, repo.DocumentPath, user.DisplayName, "Approver", "Approved").State);
        Assert.True(lifecycle.VerifyApprovals(repo.Root, RecordsRepo.DOCUMENT));
        // A fully approved document leaves no entry in the pending list.
        Assert.Empty(new PendingSignaturesService().List(repo.Root));

        File.AppendAllText(repo.DocumentPath, "edited");
        EffectiveLifecycle now = lifecycle.Resolve(repo.Root, RecordsRepo.DOCUMENT, repo.DocumentPath, user.DisplayName);
        Assert.True(now.ApprovalInvalidated);
        Assert.Equal(EDocumentState.Draft, lifecycle.Load(repo.Root, RecordsRepo.DOCUMENT)!.State);
        Assert.Contains(repo.Audit.Load(repo.Root).Entries, e => e.Action == DocumentLifecycleService.ACTION_APPROVAL_INVALIDATED);
        SigningIdentityManager.Remove();
    }

    /// <summary>A two-signer seal stays pending after one signature, is listed, and only its first signer withdraws it.</summary>
    [Fact]
    public void Baseline_TwoSignerSeal_PendingUntilWithdrawnByFirstSigner()
    {
        using var repo = new RecordsRepo();
        // The key lives under the repository folder, and the machine identity is untouched, so
        // this test needs no Remove at its end.
        var olivia = new OtherUser("Olivia", Path.Combine(repo.Root, "keys"));
        repo.Trust.EnsureEnrolled(repo.Root, olivia);
        var versioning = new ProjectVersioningService(repo.Trust.SigningFor(repo.Root, olivia));
        BaselineManifest b = versioning.CreateBaseline(repo.Root, "B1", "project", new[] { RecordsRepo.DOCUMENT }, olivia.DisplayName, tag: false);

        // With requiredSigners 2, one signature leaves the seal pending rather than signed.
        Assert.True(versioning.SignBaseline(repo.Root, b.Id, "Approver", olivia.DisplayName, "Approved", requiredSigners: 2).IsPendingSignatures);
        Assert.Equal("1 of 2 signatures", new PendingSignaturesService().List(repo.Root).Single().Progress);
        // A name and key that did not sign first are refused.
        Assert.Throws<InvalidOperationException>(() => versioning.WithdrawBaselineSignature(repo.Root, b.Id, "Bob", "another-key"));
        // The first signer's name plus their KeyId removes that signature, which leaves no
        // approvals and nothing pending.
        Assert.Empty(versioning.WithdrawBaselineSignature(repo.Root, b.Id, olivia.DisplayName, olivia.KeyId).Approvals);
        Assert.Empty(new PendingSignaturesService().List(repo.Root));
    }

    /// <summary>A document's pending approval is withdrawn only by its first signer, and expires after the timeout.</summary>
    [Fact]
    public void Document_PendingApproval_WithdrawnByFirstSignerOrExpired()
    {
        using var repo = new RecordsRepo();
        var olivia = new OtherUser("Olivia", Path.Combine(repo.Root, "keys"));
        repo.Trust.EnsureEnrolled(repo.Root, olivia);
        var lifecycle = new DocumentLifecycleService(repo.Trust.SigningFor(repo.Root, olivia), repo.Audit);
        // Every call signs as Olivia with two signers required, so each call opens or adds to a
        // pending approval.
        void Sign() => lifecycle.Approve(repo.Root, RecordsRepo.DOCUMENT, repo.DocumentPath, olivia.DisplayName, "Approver", "Approved", requiredSigners: 2);

        lifecycle.SendForReview(repo.Root, RecordsRepo.DOCUMENT, repo.DocumentPath, olivia.DisplayName);
        Sign();
        Assert.Equal("1 of 2 signatures", new PendingSignaturesService().List(repo.Root).Single().Progress);
        // Bob, who has not signed and gives no key id, cannot withdraw Olivia's signature.
        Assert.Throws<InvalidOperationException>(() => lifecycle.Withdraw(repo.Root, RecordsRepo.DOCUMENT, repo.DocumentPath, "Bob"));
        Assert.Empty(lifecycle.Withdraw(repo.Root, RecordsRepo.DOCUMENT, repo.DocumentPath, olivia.DisplayName, olivia.KeyId).Approvals);

        // Signs again after the withdrawal so there is a fresh pending approval for the expiry
        // check.
        Sign();
        DocumentLifecycleRecord record = lifecycle.Load(repo.Root, RecordsRepo.DOCUMENT)!;
        // With a 24-hour timeout, a clock moved 23 hours ahead is still inside the window and
        // nothing expires (false). Moving it 25 hours ahead is past the window, so the approval
        // expires (true).
        Assert.False(lifecycle.ExpirePending(repo.Root, record, 24, DateTimeOffset.UtcNow.AddHours(23)));
        Assert.True(lifecycle.ExpirePending(repo.Root, record, 24, DateTimeOffset.UtcNow.AddHours(25)));
        // Reloading from the repository shows that the expiry removed the stored approvals.
        Assert.Empty(lifecycle.Load(repo.Root, RecordsRepo.DOCUMENT)!.Approvals);
    }

    /// <summary>The author exclusion: the sole contributor is named from save receipts, and not at all once a change is unaccounted for.</summary>
    [Fact]
    public void Baseline_SoleContributor_OnlyWhenEveryChangeHasItsReceipt()
    {
        using var repo = new RecordsRepo();
        var olivia = new OtherUser("Olivia", Path.Combine(repo.Root, "keys"));
        repo.Trust.EnsureEnrolled(repo.Root, olivia);
        // Records a save receipt for the document's current content, tying that content to Olivia.
        new DocumentLifecycleService(repo.Trust.SigningFor(repo.Root, olivia), repo.Audit)
            .RecordSave(repo.Root, RecordsRepo.DOCUMENT, repo.DocumentPath, olivia.DisplayName, null);
        var versioning = new ProjectVersioningService(repo.Trust.SigningFor(repo.Root, olivia));
        BaselineManifest first = versioning.CreateBaseline(repo.Root, "B1", "project", new[] { RecordsRepo.DOCUMENT }, olivia.DisplayName, tag: false);
        SignerIdentity? author = versioning.SoleContributor(repo.Root, first);
        Assert.Equal(olivia.KeyId, author?.KeyId);
        // Olivia, the sole contributor, signs here as the approver under the requirement shown.
        // The judgement is not Ok, so an author cannot approve their own work.
        Assert.False(ProcessRules.JudgeSignature(null, new PolicyRequirement(0, 1, true), first.Id, first.Approvals,
            new SignerIdentity(olivia.UserId, olivia.DisplayName, olivia.KeyId), author, (_, _) => null, underWaiver: false).Ok);

        // This edit has no save receipt, so one change is no longer accounted for.
        File.AppendAllText(repo.DocumentPath, "changed outside PelteRa");
        BaselineManifest second = versioning.CreateBaseline(repo.Root, "B2", "project", new[] { RecordsRepo.DOCUMENT }, olivia.DisplayName, tag: false);
        Assert.Null(versioning.SoleContributor(repo.Root, second));
    }
}
