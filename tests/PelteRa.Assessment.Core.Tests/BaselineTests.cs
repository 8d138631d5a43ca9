/*
 * Tests the versioning code: baseline manifests signed with an ECDSA key and checked by the
 * integrity verifier, approval of a document that needs two signers, and the hash chain of the
 * audit trail. File contents come from an in-memory dictionary that the verifier reads through a
 * path lookup, so the baseline tests never touch the disk.
 */
using System.Security.Cryptography;
using System.Text;
using PelteRa.Assessment.Core.Versioning;

namespace PelteRa.Assessment.Core.Tests;

public class BaselineTests
{
    /// <summary>
    /// A fixed time goes into every manifest, signature and entry, so no result depends on the
    /// clock.
    /// </summary>
    private static readonly DateTimeOffset When = new(2025, 3, 1, 10, 0, 0, TimeSpan.Zero);

    // The service disposes the key it opens for each signature, so each open hands out a copy.
    internal static KeyedSigningService Signer(ECDsa key) =>
        new(SigningTiers.LOCAL_PASSPHRASE, "k1", SigningTiers.VETTING_SELF, () => ECDsa.Create(key.ExportParameters(true)));

    [Fact]
    public void SignedBaselineVerifiesAndFailsAfterOneFileChanges()
    {
        var files = new Dictionary<string, byte[]>
        {
            ["docs/spec.strdoc"] = Encoding.UTF8.GetBytes("<StructuredDocument/>"),
            ["fit/board.sfit"] = new byte[] { 1, 2, 3 },
        };
        using var key = EcdsaSignatures.CreateKey();
        var signer = Signer(key);
        // Paths go in with backslashes, yet the verifier finds them under forward-slash keys and
        // reports "fit/board.sfit", so the builder stores them with forward slashes.
        var manifest = BaselineManifestBuilder.Build("B-1", "Release 1", "project", "ann", null,
            files.Select(f => (f.Key.Replace('/', '\\'), f.Value)), When);
        // The signature covers the manifest hash taken before the approval is attached; the intact
        // check still passes afterwards, so attaching an approval leaves that hash unchanged.
        var signature = signer.Sign(manifest.ManifestSha256, "Ann", "approve", When);
        manifest = BaselineManifestBuilder.WithApproval(manifest, DocumentLifecycle.ToApproval("Approver", signature));
        // Verifying the manifest read back from JSON shows that serialization keeps its hashes and
        // approval.
        manifest = BaselineManifestBuilder.FromJson(BaselineManifestBuilder.ToJson(manifest))!;

        var intact = IntegrityVerifier.Verify(manifest, p => files.GetValueOrDefault(p), signer);
        // One byte of one file changes, and exactly that file must be the only one reported as
        // failing.
        files["fit/board.sfit"] = new byte[] { 1, 2, 4 };
        var changed = IntegrityVerifier.Verify(manifest, p => files.GetValueOrDefault(p), signer);

        Assert.True(intact.Ok);
        Assert.True(manifest.IsSigned);
        Assert.False(changed.Ok);
        Assert.Equal("fit/board.sfit", Assert.Single(changed.Files, f => !f.Ok).Path);
    }

    [Fact]
    public void EditedManifestFailsItsHashAndEverySignature()
    {
        using var key = EcdsaSignatures.CreateKey();
        var signer = Signer(key);
        var manifest = BaselineManifestBuilder.Build("B-1", "Release 1", "project", "ann", null,
            new[] { ("a.txt", new byte[] { 7 }) }, When);
        manifest = BaselineManifestBuilder.WithApproval(manifest,
            DocumentLifecycle.ToApproval("Approver", signer.Sign(manifest.ManifestSha256, "Ann", "approve", When)));

        // Only the name changes, so the file hashes still match while the recomputed manifest
        // hash, and the signature made over the old hash, do not.
        var renamed = IntegrityVerifier.Verify(manifest with { Name = "Release 2" }, _ => new byte[] { 7 }, signer);

        Assert.False(renamed.ManifestHashOk);
        Assert.True(renamed.FilesOk);
        Assert.False(renamed.SignaturesOk);
    }

    // A document needing two signers stays in review while one person signs twice.
    [Fact]
    public void RepeatSignerDoesNotReachTheTwoSignerThreshold()
    {
        var signing = new ClaimedSigningService();
        var record = DocumentLifecycle.SendForReview(DocumentLifecycle.Initial("docs/a.strdoc", "h1", "ann", When), "h1", "ann", When);

        record = DocumentLifecycle.Approve(record, "h1", "Approver", "Bob", "approve", signing, When, requiredSigners: 2);
        // The second signature comes from the same signer name a minute later, so it adds no new
        // signer.
        record = DocumentLifecycle.Approve(record, "h1", "Approver", "Bob", "approve", signing, When.AddMinutes(1), requiredSigners: 2);
        Assert.Equal(EDocumentState.InReview, record.State);

        record = DocumentLifecycle.Approve(record, "h1", "Approver", "Cy", "approve", signing, When.AddMinutes(2), requiredSigners: 2);
        Assert.Equal(EDocumentState.Approved, record.State);
    }

    // Text moved across the newline between two fields is an edit the chain must catch.
    [Fact]
    public void AuditEntryWithTextMovedBetweenFieldsFailsVerify()
    {
        var trail = new AuditTrail();
        trail.Append("Ann", "waiver.requested", "W-1", "hotfix\nneeded today", whenUtc: When);
        var stored = AuditTrail.FromJsonl(trail.ToJsonl()).Entries.Single();

        // The with expression keeps every other property of the stored entry; the unedited trail
        // read back from the same JSONL verifies, so the failure comes from the moved text alone.
        var moved = new AuditTrail(new[] { stored with { Target = "W-1\nhotfix", Summary = "needed today" } });

        Assert.True(AuditTrail.FromJsonl(trail.ToJsonl()).Verify().Ok);
        Assert.Equal((false, 1), moved.Verify());
    }
}
