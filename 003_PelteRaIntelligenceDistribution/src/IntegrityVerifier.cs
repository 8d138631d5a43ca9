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

        var objects = store.AllRawObjects();   // (objectType, hash) references from raw_object
        if (blobs is not null)
        {
            foreach (var (objectType, hash) in objects)
            {
                if (!blobs.Exists(objectType, hash))
                {
                    issues.Add(new IntegrityIssue("missing-blob", $"{objectType}/{hash}"));
                    continue;
                }
                string recomputed = RawBlobStore.HashOf(blobs.Get(objectType, hash));
                if (!string.Equals(recomputed, hash, StringComparison.OrdinalIgnoreCase))
                    issues.Add(new IntegrityIssue("corrupt-blob", $"{objectType}/{hash} hashed as {recomputed}"));
            }
        }

        var aliases = store.AllAliasOwners();
        foreach (var (_, owner, findingId) in aliases)
            if (store.GetFinding(findingId) is null)
                issues.Add(new IntegrityIssue("dangling-alias", $"{owner} → {findingId} (finding missing)"));

        return new IntegrityReport(
            Ok: issues.Count == 0,
            RawObjectsChecked: blobs is null ? 0 : objects.Count,
            AliasesChecked: aliases.Count,
            Issues: issues);
    }
}
