using System;
using System.Collections.Generic;
using System.Linq;
using PelteRa.Assessment.Core.Versioning;

namespace PelteRa.Services.Governance;

/// <summary>
/// A sign-off that does not yet have its full approval count and is therefore not released: one of the project
/// assessment's documents, or a baseline whose manifest carries <c>pending-signatures</c>.
/// </summary>
/// <param name="Kind">"document" or "baseline".</param>
/// <param name="Target">The document path or the baseline id, exactly as the sign-off takes it.</param>
/// <param name="Display">What to call it in a list: the document path, or the baseline's name.</param>
/// <param name="Collected">Signatures already collected.</param>
/// <param name="Required">Signatures needed before the sign-off counts (N-of-M).</param>
/// <param name="FirstSigner">Who signed first.</param>
/// <param name="FirstSignedUtc">When the first signature was collected.</param>
/// <param name="Signers">Every signature collected so far, oldest first, as "name (role, date)".</param>
public sealed record PendingSignature(
    string Kind,
    string Target,
    string Display,
    int Collected,
    int Required,
    string FirstSigner,
    DateTimeOffset FirstSignedUtc,
    IReadOnlyList<string> Signers)
{
    /// <summary>
    /// Example: 1 approval of 2 required reads "1 of 2 signatures".
    /// </summary>
    public string Progress => $"{Collected} of {Required} signatures";
}

/// <summary>Lists the project assessment's sign-offs that are still collecting signatures. Read-only.</summary>
public sealed class PendingSignaturesService
{
    public IReadOnlyList<PendingSignature> List(string repoRoot)
    {
        // Callers must pass at least one approval: First() throws on an empty list. Documents are
        // filtered for that below; baselines are not.
        static PendingSignature Row(string kind, string target, string display, IReadOnlyList<ApprovalRecord> approvals, int required)
        {
            // The earliest signature is the first signer whatever order the records are stored in.
            var first = approvals.OrderBy(a => a.SignedUtc).First();
            return new PendingSignature(
                Kind: kind,
                Target: target,
                Display: display,
                Collected: approvals.Count,
                Required: required,
                FirstSigner: first.Name,
                FirstSignedUtc: first.SignedUtc,
                Signers: approvals.OrderBy(a => a.SignedUtc)
                    .Select(a => $"{a.Name} ({a.Role}, {a.SignedUtc.ToUniversalTime():yyyy-MM-dd})")
                    .ToList());
        }

        var rows = new List<PendingSignature>();

        foreach (var document in new DocumentLifecycleService().ListRecords(repoRoot))
        {
            // A document with no stated requirement needs one approval, so with one signature it
            // is never listed.
            var required = document.RequiredApprovals ?? 1;
            // Only documents in the pending state with some, but not all, signatures are listed;
            // unsigned documents do not appear.
            if (document.State == EDocumentState.InReview && document.Approvals.Count > 0 && document.Approvals.Count < required)
            {
                rows.Add(Row("document", document.Path, document.Path, document.Approvals, required));
            }
        }

        var versioning = new ProjectVersioningService();
        foreach (var record in versioning.ListBaselines(repoRoot))
        {
            var manifest = versioning.LoadManifest(repoRoot, record.Id);
            // For baselines the manifest's own pending flag decides, with no count comparison; a
            // missing manifest is skipped.
            if (manifest is { IsPendingSignatures: true })
            {
                rows.Add(Row("baseline", manifest.Id, $"{manifest.Name} ({manifest.Id})", manifest.Approvals, manifest.RequiredApprovals ?? 1));
            }
        }

        // Oldest first signature first, across documents and baselines together.
        return rows.OrderBy(p => p.FirstSignedUtc).ToList();
    }
}
