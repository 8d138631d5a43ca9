using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using PelteRa.Assessment.Core.Versioning;
using PelteRa.Export.Pdf.StructuredDocuments;
using PelteRa.Services.Governance;
using PelteRa.Services.Git;

namespace PelteRa.ViewModels.Services.Versioning;

/// <summary>
/// What an evidence pack contains and how it was verified — the basis for the confirmation the user
/// sees when an export completes.
/// </summary>
/// <remarks>
/// A seal being broken does not stop the export: the pack still contains it, which is the point of an
/// evidence pack — the auditor sees the broken seal rather than a pack that quietly omits it. The
/// result is the honest account of what was packed.
/// </remarks>
public sealed record EvidencePackResult(
    string PackPath,
    bool WholeProject,
    int Baselines,
    int SealsIntact,
    int SealsBroken,
    int SealsUnchecked,
    int ActivityLogEntries,
    bool ActivityLogChainOk,
    int? ActivityLogBrokenAtSeq)
{
    /// <summary>
    /// A plain statement of what was packed, suitable for the confirmation dialog.
    /// </summary>
    public string Summary
    {
        // Rebuilt on every read from the counts, so the text can never disagree with the numbers
        // the result carries.
        get
        {
            var parts = new List<string>
            {
                $"Evidence pack written to '{System.IO.Path.GetFileName(PackPath)}'",
                Baselines == 1 ? "1 baseline" : $"{Baselines} baselines"
            };
            // Broken and unchecked seals are listed before anything reassuring, so a problem is
            // not buried at the end of the sentence.
            if (SealsBroken > 0)
                parts.Add(SealsBroken == 1 ? "1 seal BROKEN" : $"{SealsBroken} seals BROKEN");
            if (SealsUnchecked > 0)
                parts.Add(SealsUnchecked == 1 ? "1 seal not checked" : $"{SealsUnchecked} seals not checked");
            // Requires at least one baseline: with zero baselines "all seals intact" would be true
            // of nothing and would read as a clean verdict.
            if (SealsBroken == 0 && SealsUnchecked == 0 && Baselines > 0)
                parts.Add("all seals intact");

            parts.Add(ActivityLogEntries == 1 ? "1 activity log entry" : $"{ActivityLogEntries} activity log entries");
            // When the log could not be read at all there is no sequence number, so only "chain
            // BROKEN" is shown.
            parts.Add(ActivityLogChainOk
                ? "chain verified"
                : ActivityLogBrokenAtSeq is { } seq ? $"chain BROKEN at entry #{seq}" : "chain BROKEN");

            return string.Join(", ", parts) + ".";
        }
    }
}

/// <summary>
/// Bundles a project's compliance evidence into a single, portable, verifiable zip — the artefact an
/// auditor or regulator asks for.
/// </summary>
/// <remarks>
/// <para>A project's sealed baselines and its append-only activity log live with the project. The pack
/// is how they leave it: a deliberate export, never something version control does silently.</para>
/// <para>The pack is self-describing:</para>
/// <list type="bullet">
/// <item><description><c>README.txt</c> — what the pack is, what is in it, and how to verify it.</description></item>
/// <item><description><c>certificate.pdf</c> — the human-readable summary, for whoever opens a folder rather than a program.</description></item>
/// <item><description><c>baselines/&lt;id&gt;.json</c> — every sealed manifest.</description></item>
/// <item><description><c>activity-log/log.jsonl</c> — the raw, hash-chained log.</description></item>
/// <item><description><c>activity-log/verification.txt</c> — the result of checking the log's chain.</description></item>
/// <item><description><c>trust/</c> — the project's roster of trusted signers, if there is one.</description></item>
/// </list>
/// <para>The roster under <c>trust/</c> is included so that the pack shows not only what was sealed but
/// who the project allowed to seal it.</para>
/// <para>Export never modifies the project and never commits.</para>
/// </remarks>
public sealed class EvidencePackExporter
{
    /// <summary>
    /// Text entries carry a byte-order mark so that editors opening README or verification files
    /// pick UTF-8 rather than a local code page.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8WithBom = new(encoderShouldEmitUTF8Identifier: true);

    /// <summary>File names inside the pack. Fixed so that a verifier or a script knows where everything is.</summary>
    public const string ENTRY_README = "README.txt";
    /// <summary>The certificate, rendered as PDF from its markdown source.</summary>
    public const string ENTRY_CERTIFICATE = "certificate.pdf";
    /// <summary>
    /// These paths use '/' because zip entry names do; the trust files are normalised to match.
    /// </summary>
    public const string ENTRY_ACTIVITY_LOG = "activity-log/log.jsonl";
    public const string ENTRY_ACTIVITY_LOG_VERIFICATION = "activity-log/verification.txt";
    public const string ENTRY_BASELINES_DIR = "baselines/";
    public const string ENTRY_TRUST_DIR = "trust/";

    private readonly ProjectVersioningService m_versioning;
    private readonly ProjectAuditService m_audit;
    private readonly Func<string, byte[]> m_renderCertificate;

    /// <summary>
    /// Creates a new evidence pack exporter.
    /// </summary>
    /// <param name="versioning">
    /// An optional <see cref="ProjectVersioningService"/> used to load baselines and their manifests.
    /// When <see langword="null"/>, a non-signing instance is created internally.
    /// </param>
    /// <param name="audit">
    /// An optional <see cref="ProjectAuditService"/> used to load and verify the activity log.
    /// When <see langword="null"/>, a default instance is created internally.
    /// </param>
    /// <param name="renderCertificate">
    /// An optional function that renders the certificate markdown content into PDF bytes.
    /// When <see langword="null"/>, <c>MarkdownPdfWriter.ToBytes</c> is used. Injectable so that the
    /// rendering can be swapped out in tests without touching the file format contract.
    /// </param>
    public EvidencePackExporter(
        ProjectVersioningService versioning = null,
        ProjectAuditService audit = null,
        Func<string, byte[]> renderCertificate = null)
    {
        // Without a signer the service can still list, load and verify baselines, which is all
        // export needs.
        m_versioning = versioning ?? new ProjectVersioningService(null, null, null);
        m_audit = audit ?? new ProjectAuditService();
        // The pack holds the rendered PDF, not its markdown source.
        m_renderCertificate = renderCertificate ?? MarkdownPdfWriter.ToBytes;
    }

    /// <summary>
    /// Builds the evidence pack.
    /// </summary>
    /// <remarks>
    /// A seal that no longer matches its content is reported, not refused: an evidence pack of a broken
    /// project is the authoritative account of it, and producing one is the right response to a failed
    /// verification exactly because somebody may need to see that. The <see cref="EvidencePackResult"/>
    /// says how many seals were intact, broken and unchecked, and the caller should report that
    /// plainly — an export that quietly omitted a broken seal would be worse than no export.
    /// </remarks>
    /// <param name="repoRoot">The repository root.</param>
    /// <param name="projectName">The project's human name, used in the certificate.</param>
    /// <param name="exportedBy">Display name for the person exporting, used in the certificate and the README.</param>
    /// <param name="packPath">The zip to write. Its directory must be writable.</param>
    /// <param name="baselineId">
    /// When given, only this baseline is included — for handing one specific checkpoint to someone.
    /// <see langword="null"/> exports the whole history, which is what an audit usually wants.
    /// </param>
    public EvidencePackResult Export(string repoRoot, string projectName, string exportedBy, string packPath, string baselineId = null)
    {
        // Both checks come before anything is read, so a missing project fails with a message
        // rather than with an I/O exception deep in collection.
        if (string.IsNullOrWhiteSpace(repoRoot) || !Directory.Exists(repoRoot))
        {
            throw new InvalidOperationException(
                "This project is not keeping records, so there is no evidence to export.\n\n" +
                "An evidence pack is built from the project's sealed baselines and its activity log, both of which live with the project once it is under version control.");
        }

        if (string.IsNullOrWhiteSpace(packPath))
            throw new InvalidOperationException("No destination was given for the evidence pack.");

        // Taken once so the certificate, README and verification text all carry the same
        // timestamp.
        var generated = DateTimeOffset.UtcNow;
        var wholeProject = string.IsNullOrWhiteSpace(baselineId);
        var baselines = Collect(repoRoot, baselineId);
        var (log, logOk, logBrokenAt) = ReadActivityLog(repoRoot);

        // Only when both are empty: a project with a log but no baselines, or the reverse, still
        // yields a pack.
        if (baselines.Count == 0 && log.Entries.Count == 0)
        {
            throw new InvalidOperationException(
                "This project has not sealed a baseline or recorded anything in its activity log yet, so there is nothing to certify.\n\n" +
                "Create a baseline first (Records ▸ Create baseline…).");
        }

        var certificate = EvidenceCertificate.BuildMarkdown(projectName, exportedBy, generated, baselines, wholeProject, log.Entries.Count, logOk, logBrokenAt);
        var readme = EvidenceCertificate.BuildReadme(projectName, exportedBy, generated, baselines, wholeProject, log.Entries.Count);
        var verification = EvidenceCertificate.BuildActivityLogVerification(generated, log.Entries.Count, logOk, logBrokenAt);

        // Certificate rendering happens inside Write, so a rendering failure also leaves no pack
        // behind.
        Write(repoRoot, packPath, baselines, readme, certificate, verification);

        return new EvidencePackResult(
            PackPath: packPath,
            WholeProject: wholeProject,
            Baselines: baselines.Count,
            SealsIntact: baselines.Count(b => b.Verdict?.Ok == true),
            SealsBroken: baselines.Count(b => b.Verdict?.Ok == false),
            SealsUnchecked: baselines.Count(b => b.Verdict == null),
            ActivityLogEntries: log.Entries.Count,
            ActivityLogChainOk: logOk,
            ActivityLogBrokenAtSeq: logBrokenAt);
    }

    private IReadOnlyList<EvidenceBaseline> Collect(string repoRoot, string baselineId)
    {
        var manifests = new List<BaselineManifest>();

        if (!string.IsNullOrWhiteSpace(baselineId))
        {
            // A specific baseline was asked for. Export it and nothing else, but still fail if it does
            // not exist — a pack that silently came out empty would read as "no problems found".
            var one = m_versioning.LoadManifest(repoRoot, baselineId)
                ?? throw new InvalidOperationException($"Baseline '{baselineId}' is not recorded in this project, so it cannot be exported.");
            manifests.Add(one);
        }
        else
        {
            // A listed baseline whose manifest no longer loads is skipped here rather than failing
            // the whole history export.
            foreach (var record in m_versioning.ListBaselines(repoRoot))
            {
                var manifest = m_versioning.LoadManifest(repoRoot, record.Id);
                if (manifest is not null)
                    manifests.Add(manifest);
            }
        }

        var result = new List<EvidenceBaseline>(manifests.Count);
        foreach (var manifest in manifests)
        {
            try
            {
                // Verification runs per baseline so one failure to check does not stop the others
                // from being checked.
                var verdict = m_versioning.VerifyBaseline(repoRoot, manifest.Id);
                result.Add(new EvidenceBaseline(manifest, verdict, null));
            }
            catch (Exception ex)
            {
                // The seal could not be checked. Still export the baseline: it is as much evidence
                // as one whose content does not match, and the certificate says why there is no verdict.
                result.Add(new EvidenceBaseline(manifest, null, ex.Message));
            }
        }
        return result;
    }

    private (AuditTrail, bool, int?) ReadActivityLog(string repoRoot)
    {
        // A project that never logged anything reports an intact, empty chain, which is why the
        // empty-pack check above looks at entry count.
        if (!File.Exists(ProjectAuditService.LogPath(repoRoot)))
            return (new AuditTrail(null), true, null); // no log is not a failure

        try
        {
            var trail = m_audit.Load(repoRoot);
            // broken is the sequence number of the first failing entry, carried through to the
            // summary's "BROKEN at entry #".
            var (ok, broken) = trail.Verify();
            return (trail, ok, broken);
        }
        catch
        {
            // Unreadable is reported rather than thrown, for the same reason a broken seal is. The
            // physical-file argument still applies: the pack can carry a log that will not parse.
            return (new AuditTrail(null), false, null);
        }
    }

    private void Write(string repoRoot, string packPath, IReadOnlyList<EvidenceBaseline> baselines, string readme, string certificateMarkdown, string verification)
    {
        // Resolved to a full path first so a bare file name still yields its directory, not an
        // empty string.
        var directory = Path.GetDirectoryName(Path.GetFullPath(packPath));
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        // Written to a temporary file and moved into place: a half-written pack is
        // indistinguishable from a complete one to anything that finds it later.
        var partial = packPath + ".part";
        try
        {
            // FileShare.None keeps other processes from reading the partial file while entries are
            // still being written.
            using (var fs = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                AddText(zip, ENTRY_README, readme);
                AddBytes(zip, ENTRY_CERTIFICATE, m_renderCertificate(certificateMarkdown));

                // Manifests are copied as raw bytes from disk rather than re-serialised, so the
                // sealed content is byte-for-byte what was verified.
                foreach (var sealed_ in baselines)
                {
                    var path = ProjectVersioningService.ManifestPath(repoRoot, sealed_.Manifest.Id);
                    if (File.Exists(path))
                        AddBytes(zip, ENTRY_BASELINES_DIR + sealed_.Manifest.Id + ".json", File.ReadAllBytes(path));
                }

                var log = ProjectAuditService.LogPath(repoRoot);
                if (File.Exists(log))
                    AddBytes(zip, ENTRY_ACTIVITY_LOG, File.ReadAllBytes(log));

                // The roster of trusted signers, so the pack shows not only what was sealed but
                // who the project said was allowed to seal it.
                var trustDir = ProjectTrustService.TrustDir(repoRoot);
                if (Directory.Exists(trustDir))
                {
                    // Ordinal sort makes entry order the same on every machine, so two packs of
                    // the same roster list the same entries in the same order.
                    foreach (var file in Directory.EnumerateFiles(trustDir, "*.json", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                    {
                        // The archive uses '/' separators on every platform.
                        var relative = Path.GetRelativePath(trustDir, file).Replace('\\', '/');
                        AddBytes(zip, ENTRY_TRUST_DIR + relative, File.ReadAllBytes(file));
                    }
                }

                // Added last, after the log itself; order inside the zip does not affect reading.
                AddText(zip, ENTRY_ACTIVITY_LOG_VERIFICATION, verification);
            }
            // Only reached once the archive is disposed and complete; overwrite replaces any
            // earlier pack at the same path.
            File.Move(partial, packPath, overwrite: true);
        }
        finally
        {
            // On success the move has consumed the partial file, so this only cleans up after a
            // failure; a delete error is swallowed so it cannot hide the original one.
            if (File.Exists(partial))
            {
                try { File.Delete(partial); } catch (IOException) { }
            }
        }
    }

    private static void AddText(ZipArchive zip, string entryName, string text)
    {
        // GetBytes does not emit the preamble itself, so it is prepended explicitly.
        AddBytes(zip, entryName, Utf8WithBom.GetPreamble().Concat(Utf8WithBom.GetBytes(text)).ToArray());
    }

    private static void AddBytes(ZipArchive zip, string entryName, byte[] bytes)
    {
        // Each entry is written and closed before the next is created, as Create mode requires.
        var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
        using var stream = entry.Open();
        stream.Write(bytes, 0, bytes.Length);
    }
}
