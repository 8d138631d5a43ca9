/*
 * Holds a hashed list of baseline files and the approvals collected for it, and decides whether
 * enough distinct signers have signed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelteRa.Assessment.Core.Versioning;

public sealed record BaselineManifest(
    string Id,
    string Name,
    string Scope,
    DateTimeOffset CreatedUtc,
    string Author,
    string? GitCommit,
    IReadOnlyList<ManifestFile> Files,
    string ManifestSha256,
    IReadOnlyList<ApprovalRecord> Approvals,
    int? RequiredApprovals = null)
{
    /// <summary>
    /// A null threshold, or one below 1, counts as 1; e.g. with RequiredApprovals 2, signers "A"
    /// and " a " trim and compare as one name, so this stays false.
    /// </summary>
    public bool IsSigned => DistinctSignerCount() >= Math.Max(RequiredApprovals ?? 1, 1);
    public bool IsPendingSignatures => Approvals.Count > 0 && !IsSigned;

    /// <summary>
    /// Approvals with a blank name or signature are skipped.
    /// </summary>
    private int DistinctSignerCount() =>
        Approvals
            .Where(a => a is not null && !string.IsNullOrWhiteSpace(a.Name) && !string.IsNullOrWhiteSpace(a.Signature))
            .Select(a => a.Name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
}
