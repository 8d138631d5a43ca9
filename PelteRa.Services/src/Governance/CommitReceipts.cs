using System.Text;
using LibGit2Sharp;
using PelteRa.Assessment.Core.Governance;
using PelteRa.Assessment.Core.Versioning;

namespace PelteRa.Services.Governance;

/// <summary>
/// Judges, for every commit, whether the documents it changed carry a saved + signed receipt.
/// gov verify <c>ReceiptLedger</c> judges the working tree right now; this walks history, because a
/// managed repo's documents are committed beside their sources and the evidence subject is a
/// content hash that must be matched against what is still in Git <i>today</i> to be claimed for that commit.
/// </summary>
public static class CommitReceipts
{
    /// <summary>
    /// Judges up to <paramref name="maxCommits"/> commits starting at <paramref name="startSha"/> (HEAD when null)
    /// and walking back until reaching <paramref name="stopBeforeSha"/> (exclusive) when given. Merge commits are
    /// not judged: the documents in a merge are written by the commits it brings in.
    /// </summary>
    public static IReadOnlyList<ReceiptVerdict> Judge(
        string gitRepoRoot,
        string? startSha,
        string? stopBeforeSha,
        int maxCommits,
        TrustStore trust,
        IReadOnlyList<Waiver> waivers,
        out int commitsJudged)
    {
        var list = new List<ReceiptVerdict>();
        commitsJudged = 0;
        using var repo = new Repository(gitRepoRoot);
        // An unknown start commit, or an empty repository with no HEAD tip, returns no verdicts
        // and zero commits judged.
        var start = startSha is null ? repo.Head.Tip : repo.Lookup<Commit>(startSha);
        if (start is null)
        {
            return list;
        }

        var filter = new CommitFilter { IncludeReachableFrom = start };
        if (stopBeforeSha is not null)
        {
            // An unknown stop commit is ignored and the walk runs until maxCommits or the start of
            // history.
            var stop = repo.Lookup<Commit>(stopBeforeSha);
            if (stop is not null)
            {
                filter.ExcludeReachableFrom = stop;
            }
        }

        var composite = new CompositeSigningService(null, trust);
        foreach (var commit in repo.Commits.QueryBy(filter).Take(maxCommits))
        {
            commitsJudged++;
            // Merges still count towards commitsJudged and maxCommits even though they produce no
            // verdicts.
            if (commit.Parents.Count() > 1)
            {
                continue;
            }

            // A root commit has no parent, so its whole tree is compared against an empty one and
            // every document counts as added.
            var parentTree = commit.Parents.FirstOrDefault()?.Tree;
            using var changes = repo.Diff.Compare<TreeChanges>(parentTree, commit.Tree);
            IReadOnlyList<(string Name, string Prefix)>? projects = null;
            foreach (var change in changes)
            {
                // Deletions produce no verdict, since there is no committed content left to hold a
                // receipt.
                if (change.Status is not (ChangeKind.Added or ChangeKind.Modified or ChangeKind.Renamed))
                {
                    continue;
                }
                var path = change.Path.Replace('\\', '/');
                // Paths are normalised to forward slashes before matching, and anything under
                // .peltera/ is skipped so stored records are not judged as documents.
                if (path.StartsWith(".peltera/", StringComparison.OrdinalIgnoreCase)
                    || !path.EndsWith(".strdoc", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Projects are scanned at most once per commit and only when it changes a
                // candidate document.
                projects ??= ProjectsIn(commit.Tree);
                var projectRelative = ProjectRelativePath(path, projects);
                if (projectRelative is null)
                {
                    continue;
                }
                // The sidecar record is read from the same commit as the document, so content and
                // receipt are judged as they stood together.
                var sidecarEntry = commit[DocumentLifecycleService.SidecarGitPath(projectRelative)];
                if (sidecarEntry is null || sidecarEntry.TargetType != TreeEntryTargetType.Blob)
                {
                    continue;
                }
                var record = DocumentLifecycle.FromJson(((Blob)sidecarEntry.Target).GetContentText());
                if (record is null)
                {
                    continue;
                }
                var docEntry = commit[path];
                if (docEntry is null || docEntry.TargetType != TreeEntryTargetType.Blob)
                {
                    continue;
                }
                var hashes = Hashes((Blob)docEntry.Target, path);
                list.Add(JudgeChange(commit, projectRelative, record, hashes, composite, waivers));
            }
        }

        return list;
    }

    /// <summary>
    /// The project a Git (repository-root-relative) path belongs to, as a path relative to that project's
    /// directory with forward slashes (<c>01-Plan/x.strdoc</c>), or null when no project in the commit contains
    /// it. The deepest containing project wins: nested projects are real (SAFE is one).
    /// </summary>
    public static string? ProjectRelativePath(string gitPath, IReadOnlyList<(string Name, string Prefix)> projects)
    {
        (string Name, string Prefix)? best = null;
        foreach (var (name, prefix) in projects)
        {
            // The longest matching prefix wins, so a document in a nested project belongs to the
            // innermost one; an empty prefix from a root-level project matches every path.
            if (gitPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && (best is null || prefix.Length > best.Value.Prefix.Length))
            {
                best = (name, prefix);
            }
        }
        // Example: with prefix "apps/SAFE/" and name "SAFE", "apps/SAFE/01-Plan/x.strdoc" becomes
        // "SAFE/01-Plan/x.strdoc".
        return best is null ? null : best.Value.Name + "/" + gitPath[best.Value.Prefix.Length..];
    }

    /// <summary>Every <c>*.ssproject</c> blob in the tree, as (name without extension, directory prefix with slash).</summary>
    public static IReadOnlyList<(string Name, string Prefix)> ProjectsIn(Tree tree)
    {
        var found = new List<(string Name, string Prefix)>();
        Scan(tree, string.Empty, found);
        return found;
    }

    private static void Scan(Tree tree, string prefix, List<(string Name, string Prefix)> found)
    {
        foreach (var entry in tree)
        {
            if (entry.TargetType == TreeEntryTargetType.Tree)
            {
                // These directories are not searched, so project files inside them are never
                // found.
                if (entry.Name is ".git" or ".peltera")
                {
                    continue;
                }
                Scan((Tree)entry.Target, prefix + entry.Name + "/", found);
            }
            else if (entry.TargetType == TreeEntryTargetType.Blob && entry.Name.EndsWith(".ssproject", StringComparison.OrdinalIgnoreCase))
            {
                found.Add((Path.GetFileNameWithoutExtension(entry.Name), prefix));
            }
        }
    }

    private static ReceiptVerdict JudgeChange(
        Commit commit,
        string path,
        DocumentLifecycleRecord record,
        IReadOnlyList<string> hashes,
        CompositeSigningService composite,
        IReadOnlyList<Waiver> waivers)
    {
        var sha = commit.Sha[..7];
        var when = commit.Committer.When;
        var author = commit.Author.Name;
        var summary = commit.MessageShort;

        // The first candidate hash equal to the record's last known hash is the one judged, so the
        // receipt is checked against the content form it was saved under.
        var matchedHash = hashes.FirstOrDefault(h => string.Equals(record.LastKnownHash, h, StringComparison.OrdinalIgnoreCase));
        if (matchedHash is not null)
        {
            if (record.Receipt is null)
            {
                return new ReceiptVerdict(sha, when, author, summary, path, false, "the record's receipt for this content is not signed");
            }
            var verdict = composite.Judge(matchedHash, DocumentLifecycle.ToSignature(record.Receipt));
            return verdict.Ok
                ? new ReceiptVerdict(sha, when, author, summary, path, true, $"saved by {record.Receipt.Actor} ({SigningTiers.Assurance(record.Receipt.Method, record.Receipt.Vetting)})")
                : new ReceiptVerdict(sha, when, author, summary, path, false, $"the receipt by {record.Receipt.Actor} does not verify: {verdict.Reason}");
        }

        var waiver = waivers.FirstOrDefault(w => CoveredAt(w, path, when));
        if (waiver is not null)
        {
            return new ReceiptVerdict(sha, when, author, summary, path, true,
                "no save record for this content; covered by " + waiver.Describe());
        }
        // Even an acknowledged outside change is still a failing verdict; the note only adds
        // context to the reason.
        var acknowledged = record.UnattributedChangeUtc is not null ? " (the record itself acknowledges a change from outside PelteRa)" : string.Empty;
        return new ReceiptVerdict(sha, when, author, summary, path, false,
            "changed without a matching save record: this content was not saved through PelteRa" + acknowledged);
    }

    private static bool CoveredAt(Waiver w, string path, DateTimeOffset whenUtc)
    {
        if (w.Capability != "document.edit" || w.State is EWaiverState.Pending or EWaiverState.Denied)
        {
            return false;
        }
        // The one-second slack lets a commit timestamped just before the decision still count,
        // since commit times have whole-second precision; a waiver with no decision time never
        // covers.
        if (w.DecidedUtc is null || w.DecidedUtc.Value > whenUtc.AddSeconds(1))
        {
            return false;
        }
        // Expiry and revocation are exclusive: a commit at exactly the expiry or revocation
        // instant is not covered.
        if (w.ExpiresUtc is { } expires && expires <= whenUtc)
        {
            return false;
        }
        if (w.RevokedUtc is { } revoked && revoked <= whenUtc)
        {
            return false;
        }
        // A waiver consumed before this commit still covers it for one second after consumption,
        // so the commit that used it up is judged covered; any later commit is not.
        if (w.ConsumedUtc is { } consumed && consumed.AddSeconds(1) < whenUtc)
        {
            return false;
        }
        var scope = ProjectPolicy.NormalizeScope(w.Scope);
        return scope is not null && ProjectPolicy.ScopeCovers(scope, path);
    }

    /// <summary>
    /// Hashes that the blob's content might have been saved under: its raw bytes, the same bytes with Git eol
    /// conversion applied (blob.GetContentStream runs the repository's clean filters, so CRLF checkouts normalise
    /// to the LF bytes the editor hashed; the non-filtered path is used for the raw form first), and the other
    /// eol spelling. All sha256 lower-case, matching DocumentLifecycleService.
    /// </summary>
    private static IReadOnlyList<string> Hashes(Blob blob, string path)
    {
        var raw = Bytes(blob.GetContentStream());
        var hashes = new List<string> { FileHash.Sha256(raw) };
        try
        {
            // A failure to run the filters leaves only the raw hash and the eol variant; the walk
            // continues rather than dropping the document.
            var filtered = Bytes(blob.GetContentStream(new FilteringOptions(path)));
            hashes.Add(FileHash.Sha256(filtered));
        }
        catch (LibGit2SharpException)
        {
            // Without the filtered stream the raw hash stands alone.
        }

        var text = Encoding.UTF8.GetString(raw);
        if (text.Contains("\r\n"))
        {
            // Content with CRLF is also hashed as LF, and content with only LF as CRLF, so a save
            // made under either line-ending spelling still matches.
            hashes.Add(FileHash.Sha256(Encoding.UTF8.GetBytes(text.Replace("\r\n", "\n"))));
        }
        else if (text.Contains('\n'))
        {
            hashes.Add(FileHash.Sha256(Encoding.UTF8.GetBytes(text.Replace("\n", "\r\n"))));
        }
        return hashes;
    }

    private static byte[] Bytes(System.IO.Stream stream)
    {
        // The stream is disposed here, so callers pass a fresh stream each time.
        using (stream)
        {
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return buffer.ToArray();
        }
    }
}
