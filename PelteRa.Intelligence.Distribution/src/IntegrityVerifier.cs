/*
 * Audits a canonical store and collects every problem it finds instead of stopping at the first
 * one. Raw object references are checked against the blob store only when one is supplied. A
 * missing blob and a blob whose recomputed hash differs from its recorded hash are reported as
 * separate kinds. Each alias owner is then checked to point at a finding that exists.
 */
using System.Linq;
using PelteRa.Intelligence.Core.Storage;

namespace PelteRa.Intelligence.Distribution;

public sealed record IntegrityIssue(string Kind, string Detail);

public sealed record IntegrityReport(
    bool Ok,
    int RawObjectsChecked,
    int AliasesChecked,
    IReadOnlyList<IntegrityIssue> Issues);

/// <summary>
/// Checks blob references, hash integrity, and alias-to-finding links.
/// </summary>
public sealed class IntegrityVerifier
{
    public IntegrityReport Verify(CanonicalStore store, RawBlobStore? blobs)
    {
        var issues = new List<IntegrityIssue>();

        var objects = store.AllRawObjects();   // (sourceId, hash) references from raw_object
        if (blobs is not null)
        {
            foreach (var (sourceId, hash) in objects)
            {
                if (!blobs.Exists(sourceId, hash))
                {
                    issues.Add(new IntegrityIssue("missing-blob", $"{sourceId}/{hash}"));
                    // A missing blob skips the hash check, so it produces one issue rather than
                    // two.
                    continue;
                }
                string recomputed = RawBlobStore.HashOf(blobs.Get(sourceId, hash));
                // The comparison ignores letter case, so hashes that differ only in case still
                // match.
                if (!string.Equals(recomputed, hash, StringComparison.OrdinalIgnoreCase))
                    issues.Add(new IntegrityIssue("corrupt-blob", $"{sourceId}/{hash} hashed as {recomputed}"));
            }
        }

        var aliases = store.AllAliasOwners();
        foreach (var (_, aliasValue, findingId) in aliases)
            if (store.GetFinding(findingId) is null)
                issues.Add(new IntegrityIssue("dangling-alias", $"{aliasValue} → {findingId} (finding missing)"));

        return new IntegrityReport(
            Ok: issues.Count == 0,
            RawObjectsChecked: blobs is null ? 0 : objects.Count,
            AliasesChecked: aliases.Count,
            Issues: issues);
    }
}
