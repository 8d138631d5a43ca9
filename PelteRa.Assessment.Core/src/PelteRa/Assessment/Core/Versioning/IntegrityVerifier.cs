/*
 * Checks a serialized pack against its manifest, reporting each check apart. Verify recomputes the
 * manifest hash, hashes each listed file via the caller's reader, checks each approval over the
 * stored manifest hash, and optionally verifies the audit chain; Ok combines all four flags.
 */
namespace PelteRa.Assessment.Core.Versioning;

public sealed record FileIntegrity(string Path, bool Ok, string Expected, string? Actual);

public sealed record SignatureIntegrity(string Signer, bool Ok, string? Method = null, string? Reason = null);

public sealed record IntegrityReport(
    bool ManifestHashOk,
    bool FilesOk,
    bool SignaturesOk,
    bool AuditChainOk,
    IReadOnlyList<FileIntegrity> Files,
    IReadOnlyList<SignatureIntegrity> Signatures,
    int? AuditBrokenAtSeq)
{
    public bool Ok => ManifestHashOk && FilesOk && SignaturesOk && AuditChainOk;
}

public static class IntegrityVerifier
{
    /// <summary>
    /// Verifies a .safepack from its serialized contents alone. <paramref name="readFile"/>
    /// returns a file's bytes by pack-relative POSIX path, or null if it is missing.
    /// </summary>
    public static IntegrityReport Verify(BaselineManifest manifest, Func<string, byte[]?> readFile, ISigningService signing, AuditTrail? audit = null)
    {
        // Ordinal string equality with the recomputed hash, so a case difference also counts as a
        // mismatch.
        var manifestHashOk = manifest.ManifestSha256 == BaselineManifestBuilder.ComputeManifestHash(manifest);

        var files = new List<FileIntegrity>();
        foreach (var entry in manifest.Files)
        {
            var bytes = readFile(entry.Path);
            // A missing file yields a null Actual which, against a non-null expected hash, fails
            // the entry instead of throwing.
            var actual = bytes is null ? null : FileHash.Sha256(bytes);
            files.Add(new FileIntegrity(entry.Path, actual == entry.Sha256, entry.Sha256, actual));
        }
        var filesOk = files.All(f => f.Ok);

        var signatures = manifest.Approvals
            .Select(a =>
            {
                var record = DocumentLifecycle.ToSignature(a);
                // Only a composite service also returns a reason for its verdict; others give just
                // pass or fail.
                if (signing is CompositeSigningService composite)
                {
                    var verdict = composite.Judge(manifest.ManifestSha256, record);
                    return new SignatureIntegrity(a.Name, verdict.Ok, a.Method, verdict.Reason);
                }
                return new SignatureIntegrity(a.Name, signing.Verify(manifest.ManifestSha256, record), a.Method);
            })
            .ToList();
        // Approvals sign the stored manifest hash, so a wrong manifest hash fails the signatures
        // even when each one verifies.
        var signaturesOk = manifestHashOk && signatures.All(s => s.Ok);

        // Without an audit trail the chain counts as intact and no break sequence is given.
        var (auditChainOk, brokenAt) = audit is null ? (true, (int?)null) : audit.Verify();

        return new IntegrityReport(manifestHashOk, filesOk, signaturesOk, auditChainOk, files, signatures, brokenAt);
    }
}
