using System.Xml;

using PelteRa.Assessment.Core.StructuredDocuments;
using PelteRa.Assessment.Core.Versioning;
using PelteRa.Services.Governance;

namespace PelteRa.Services.Git;

/// <summary>
/// One point in a structured item's life as a <see cref="GitHistoryService">git</see>
/// blob: a revision the item exists at, what happened to it there, and the
/// item's content at that revision.
/// </summary>
public sealed record ItemHistoryEntry(
    FileVersionInfo Revision,
    StrDocChangeKind Kind,
    IReadOnlyList<StrDocAttributeChange> AttributeChanges,
    StrDocItem SnapshotAtThisRevision);

/// <summary>
/// An item's change record since its document was last approved.
/// </summary>
public sealed record ItemApprovedDelta(
    bool Approved,
    FileVersionInfo ApprovedRevision,
    StrDocChangeKind? Kind,
    IReadOnlyList<StrDocAttributeChange> AttributeChanges)
{
    /// <summary>
    /// False both when nothing changed and when there is no baseline. Check Approved to tell these
    /// apart.
    /// </summary>
    public bool HasChanges => Kind is not null;
}

/// <summary>
/// The item-level history surface: which revisions changed a structured
/// item and how, and what changed since the item's document was last approved.
///
/// Item revisions are derived, not stored separately - the item's own revision is
/// the git revision of the document holding it. Nothing is cached: every call
/// reads the repository fresh.
///
/// Item identity is the ItemId; location (document path, position, number) is
/// not identity, so an item that moved within its document still shows one
/// continuous history.
/// </summary>
public sealed class ItemHistoryService : IItemHistoryService
{
    /// <summary>
    /// How far back the approved-revision lookup scans document history. An
    /// approved document normally sits within a handful of commits of HEAD; this
    /// bounds the walk on pathological histories.
    /// </summary>
    private const int MAX_APPROVED_SCAN = 200;

    /// <summary>
    /// How far back the repository log is read when a document's history is
    /// derived from the commits' changed files.
    /// </summary>
    private const int COMMIT_LOG_SCAN = 500;

    private readonly IFileHistoryService m_fileHistory;
    private readonly IGitHistoryService m_commitHistory;

    public ItemHistoryService(
        IFileHistoryService? fileHistory = null,
        IGitHistoryService? commitHistory = null)
    {
        // When neither dependency is passed in, one GitHistoryService instance serves both roles.
        var service = new GitHistoryService();
        m_fileHistory = fileHistory ?? service;
        m_commitHistory = commitHistory ?? service;
    }

    /// <inheritdoc />
    public IReadOnlyList<ItemHistoryEntry> GetItemHistory(
        string repoRoot,
        string documentPath,
        Guid itemId,
        int maxCount = 50)
    {
        var entries = new List<ItemHistoryEntry>();
        documentPath = GitPath(repoRoot, documentPath);
        // maxCount caps how many touching commits are returned. Only the latest COMMIT_LOG_SCAN
        // commits are examined, so the document's older revisions never appear.
        IReadOnlyList<FileVersionInfo> versions = SafeGetFileHistory(repoRoot, documentPath, maxCount);
        if (versions.Count is 0)
        {
            return entries;
        }

        // Snapshot the item at every revision first, once, so diffing below can
        // walk neighbours without re-reading the blobs a second time.
        var snapshots = new StrDocItem?[versions.Count];
        // Each revision's blob is read and parsed once here. The loop below then only compares
        // snapshots.
        for (int i = 0; i < versions.Count; i++)
        {
            snapshots[i] = TryGetItem(repoRoot, documentPath, versions[i].CommitSha, itemId);
        }

        // versions are newest first: index i is the later revision, i + 1 the
        // earlier one it changed from.
        for (int i = 0; i < versions.Count; i++)
        {
            StrDocItem? after = snapshots[i];
            // The oldest revision in the window has no earlier neighbour, so it is compared with
            // the item at that commit's parent, which may lie before the window began.
            StrDocItem? before = i + 1 < versions.Count
                ? snapshots[i + 1]
                : TryGetItemAtParent(repoRoot, documentPath, versions[i].CommitSha, itemId);

            if (after is null && before is null)
            {
                // The item is absent at both this revision and the one before, so there is nothing
                // to report. A null snapshot can mean missing content, unparseable XML, or no item
                // with this identity.
                continue;  // the item exists at neither - the blob has no trace of it
            }

            if (after is not null && before is null)
            {
                entries.Add(new ItemHistoryEntry(
                    versions[i],
                    StrDocChangeKind.Added,
                    after.Attributes.Select(a => new StrDocAttributeChange(a.Name, null, a.Value)).ToList(),
                    after));
            }
            else if (after is null)
            {
                entries.Add(new ItemHistoryEntry(
                    versions[i],
                    StrDocChangeKind.Removed,
                    before!.Attributes.Select(a => new StrDocAttributeChange(a.Name, a.Value, null)).ToList(),
                    null));
            }
            else
            {
                IReadOnlyList<StrDocAttributeChange> changes = AttributeChanges(before!, after);
                // A revision where every attribute compares equal adds no entry, so the result can
                // hold fewer entries than there are versions.
                if (changes.Count > 0)
                {
                    entries.Add(new ItemHistoryEntry(
                        versions[i],
                        StrDocChangeKind.Changed,
                        changes,
                        after));
                }
            }
        }

        return entries;
    }

    /// <inheritdoc />
    public ItemApprovedDelta GetChangesSinceApproved(string repoRoot, string documentPath, Guid itemId)
    {
        string? approvedHash = TryReadApprovedContentHash(repoRoot, documentPath);
        if (approvedHash is null)
        {
            // Never approved: there is no "since" baseline to compare against.
            return new ItemApprovedDelta(false, null, null, Array.Empty<StrDocAttributeChange>());
        }
        // The record is keyed by the project-relative path; the history below is read at the repository path.
        documentPath = GitPath(repoRoot, documentPath);

        // The approved revision is whichever history version's content hashes to
        // what the lifecycle store recorded at release time.
        IReadOnlyList<FileVersionInfo> versions = SafeGetFileHistory(repoRoot, documentPath, MAX_APPROVED_SCAN);
        FileVersionInfo? approvedRevision = null;
        foreach (FileVersionInfo version in versions)
        {
            string? content = TryGetContent(repoRoot, documentPath, version.CommitSha);
            // The hex digest may be stored in either letter case, so the comparison ignores case. It is the
            // hash of the bytes on disk, whose UTF-8 byte-order mark the decoded content has lost.
            if (content is not null && (string.Equals(
                FileHash.Sha256(content), approvedHash, StringComparison.OrdinalIgnoreCase) || string.Equals(
                FileHash.Sha256("\uFEFF" + content), approvedHash, StringComparison.OrdinalIgnoreCase)))
            {
                approvedRevision = version;
                break;
            }
        }
        if (approvedRevision is null)
        {
            // The lookup window missed it - nothing to compare against, and an
            // empty record would read as "nothing changed", which is a lie.
            return new ItemApprovedDelta(false, null, null, Array.Empty<StrDocAttributeChange>());
        }

        StrDocItem? atApproved = TryGetItem(repoRoot, documentPath, approvedRevision.CommitSha, itemId);
        // The comparison is made against the working tree, so uncommitted edits count as changes
        // since approval.
        StrDocItem? atWorking = TryGetWorkingItem(repoRoot, documentPath, itemId);

        if (atApproved is null && atWorking is null)
        {
            // The item exists at neither point, so Approved is true but Kind stays null and
            // HasChanges is false.
            return new ItemApprovedDelta(true, approvedRevision, null, Array.Empty<StrDocAttributeChange>());
        }
        if (atApproved is null)
        {
            return new ItemApprovedDelta(true, approvedRevision, StrDocChangeKind.Added,
                atWorking!.Attributes.Select(a => new StrDocAttributeChange(a.Name, null, a.Value)).ToList());
        }
        if (atWorking is null)
        {
            return new ItemApprovedDelta(true, approvedRevision, StrDocChangeKind.Removed,
                atApproved.Attributes.Select(a => new StrDocAttributeChange(a.Name, a.Value, null)).ToList());
        }

        IReadOnlyList<StrDocAttributeChange> changes = AttributeChanges(atApproved, atWorking);
        // Kind is null when nothing differs, which makes HasChanges false.
        return new ItemApprovedDelta(true, approvedRevision,
            changes.Count > 0 ? StrDocChangeKind.Changed : null,
            changes);
    }

    private StrDocItem? TryGetItemAtParent(string repoRoot, string documentPath, string commitSha, Guid itemId)
    {
        try
        {
            string? parentSha = m_commitHistory.GetHistory(repoRoot, null, COMMIT_LOG_SCAN)
                .FirstOrDefault(c => c.Sha == commitSha)?.ParentSha;
            return parentSha is null ? null : TryGetItem(repoRoot, documentPath, parentSha, itemId);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    private StrDocItem? TryGetItem(string repoRoot, string documentPath, string commitSha, Guid itemId)
    {
        string? content = TryGetContent(repoRoot, documentPath, commitSha);
        // Missing content and an absent item both yield null, so callers cannot tell them apart.
        return content is null ? null : ItemFrom(content, itemId);
    }

    /// <summary>
    /// The working-tree version of the item, when the working tree holds the
    /// document and the item. Null when the file is missing or unreadable.
    /// </summary>
    private static StrDocItem? TryGetWorkingItem(string repoRoot, string documentPath, Guid itemId)
    {
        try
        {
            string fullPath = Path.IsPathRooted(documentPath)
                ? documentPath
                : Path.Combine(repoRoot, documentPath.Replace('/', Path.DirectorySeparatorChar));
            // Forward slashes in a relative path are converted to the platform separator before
            // the path is joined to the root.
            return File.Exists(fullPath) ? ItemFrom(File.ReadAllText(fullPath), itemId) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable working-tree file - the same way "unavailable" is folded in.
            return null;
        }
    }

    /// <summary>
    /// One item parsed out of structured document content, by identity. Null
    /// when the content holds no item with that identity.
    /// </summary>
    private static StrDocItem? ItemFrom(string xml, Guid itemId)
    {
        try
        {
            StrDocSnapshot doc = StrDocModel.Parse(xml);
            // The item is found by identity rather than by position, so an item that moved within
            // the document is still found.
            return doc.Items.FirstOrDefault(i => StrDocItemId.Matches(itemId, i.Id));
        }
        catch (XmlException)
        {
            // An invalid revision is not a parseable snapshot - the same way
            // "unavailable" is folded into null.
            return null;
        }
    }

    private string? TryGetContent(string repoRoot, string documentPath, string commitSha)
    {
        try
        {
            // Only InvalidOperationException is turned into null. An I/O error propagates to the
            // caller.
            return m_fileHistory.GetFileContent(repoRoot, documentPath, commitSha);
        }
        catch (InvalidOperationException)
        {
            // A confirmed miss (a history that never touched the file, an unborn
            // HEAD) or any other git failure is folded into "no snapshot at this
            // revision". An I/O error is deliberately NOT caught.
            return null;
        }
    }

    /// <summary>
    /// One document's history, derived from the repository log: every commit whose
    /// changed files include the document, newest first, up to
    /// <paramref name="maxCount"/>. A git failure reads as no history.
    /// </summary>
    private IReadOnlyList<FileVersionInfo> SafeGetFileHistory(string repoRoot, string documentPath, int maxCount)
    {
        try
        {
            // The path is normalised to a forward-slash repo-relative form with no leading slash,
            // so it can match the paths reported for changed files.
            string relative = RepoRelative(repoRoot, documentPath).Replace('\\', '/').TrimStart('/');
            // The log is re-sorted by parent links, so "newest first" follows ancestry rather than
            // the order the log returned.
            IReadOnlyList<CommitInfo> newestFirst = OrderByAncestry(
                m_commitHistory.GetHistory(repoRoot, null, COMMIT_LOG_SCAN));
            var files = new List<FileVersionInfo>();
            foreach (CommitInfo commit in newestFirst)
            {
                if (CommitTouches(repoRoot, commit.Sha, relative))
                {
                    files.Add(new FileVersionInfo(
                        relative, commit.Sha, commit.ShortSha, commit.Message,
                        commit.Author, commit.Date));
                    if (files.Count >= maxCount)
                    {
                        break;
                    }
                }
            }
            return files;
        }
        catch (InvalidOperationException)
        {
            // Not a repo, unborn HEAD, the committed version does not exist yet,
            // or any other git failure.
            return Array.Empty<FileVersionInfo>();
        }
    }

    /// <summary>
    /// Re-derives child-before-parent order from the commits' parent links,
    /// starting at the tip.
    /// </summary>
    /// <remarks>
    /// When <paramref name="log"/> holds duplicate SHAs or a parent outside the
    /// list, the walk still terminates (a revisited commit stops the descent) and
    /// anything it did not reach is appended in its original order.
    /// </remarks>
    private static IReadOnlyList<CommitInfo> OrderByAncestry(IReadOnlyList<CommitInfo> log)
    {
        if (log.Count <= 1)
        {
            return log;
        }

        var bySha = new Dictionary<string, CommitInfo>(log.Count);
        // Any commit named here is not a tip, because another commit in the log descends from it.
        var isSomeonesParent = new HashSet<string>();
        foreach (CommitInfo commit in log)
        {
            bySha[commit.Sha] = commit;
            if (commit.ParentSha is not null)
            {
                isSomeonesParent.Add(commit.ParentSha);
            }
        }

        // The tip is the commit no other commit names as its parent. A history
        // with several such heads (several branches) starts from the first in
        // the list.
        CommitInfo? current = log.FirstOrDefault(c => !isSomeonesParent.Contains(c.Sha)) ?? log[0];
        var ordered = new List<CommitInfo>(log.Count);
        var emitted = new HashSet<string>();
        // Add returns false for a SHA already emitted, so a duplicate SHA or a parent loop ends
        // the walk instead of looping forever.
        while (current is not null && emitted.Add(current.Sha))
        {
            ordered.Add(current);
            current = current.ParentSha is not null && bySha.TryGetValue(current.ParentSha, out CommitInfo? parent)
                ? parent
                : null;
        }

        // Anything the parent walk did not reach (a commit the chain skipped) is
        // appended rather than dropped, so the result is always a permutation of
        // the input.
        foreach (CommitInfo stray in log)
        {
            if (emitted.Add(stray.Sha))
            {
                ordered.Add(stray);
            }
        }

        return ordered;
    }

    /// <summary>
    /// Whether one commit's changed files include the document, under its new or
    /// its old path. A failure to read the commit's changes counts as no.
    /// </summary>
    private bool CommitTouches(string repoRoot, string commitSha, string relativePath)
    {
        try
        {
            return m_commitHistory.GetChangedFiles(repoRoot, commitSha)
                .Any(f => PathEquals(f.FilePath, relativePath) || PathEquals(f.OldFilePath, relativePath));
        }
        catch (InvalidOperationException)
        {
            // A commit whose changes cannot be read is treated as not touching the document and is
            // skipped, not failed.
            return false;
        }
    }

    private static bool PathEquals(string? a, string b)
        => a is not null && a.Replace('\\', '/').Equals(b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads the lifecycle store's record for the document and returns its approved
    /// content hash. Null when there is no record, the document is not approved, or
    /// the record holds no content hash.
    /// </summary>
    private static string? TryReadApprovedContentHash(
        string repoRoot,
        string documentPath)
    {
        try
        {
            string relative = RepoRelative(repoRoot, documentPath).Replace('\\', '/').TrimStart('/');
            string recordPath = Path.Combine(
                repoRoot,
                ".peltera",
                "documents",
                relative.Replace('/', Path.DirectorySeparatorChar) + ".json");
            if (!File.Exists(recordPath))
            {
                return null;
            }

            DocumentLifecycleRecord? record = DocumentLifecycle.FromJson(File.ReadAllText(recordPath));
            // A hash is returned only for a record in the Approved state with a non-blank
            // ContentSha256.
            return record is not { State: EDocumentState.Approved }
                ? null
                : string.IsNullOrWhiteSpace(record.ContentSha256) ? null : record.ContentSha256;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable record reads the same as no record, that is, as never approved.
            return null;
        }
    }

    /// <summary>
    /// Per-attribute before/after comparison over the union of both items' attribute
    /// names. Order follows <paramref name="before"/>'s declared attributes first,
    /// then any attribute the later item carries that the earlier one didn't.
    /// </summary>
    private static List<StrDocAttributeChange> AttributeChanges(StrDocItem before, StrDocItem after)
    {
        var changes = new List<StrDocAttributeChange>();
        // Names are distinct by ordinal comparison, so names differing only in case are compared
        // as separate attributes.
        foreach (string name in before.AttributeNames.Concat(after.AttributeNames).Distinct(StringComparer.Ordinal))
        {
            string? oldValue = before.Value(name);
            string? newValue = after.Value(name);
            // The comparison is ordinal, so a change in case or whitespace counts as a change.
            if (!string.Equals(oldValue, newValue, StringComparison.Ordinal))
            {
                changes.Add(new StrDocAttributeChange(name, oldValue, newValue));
            }
        }

        return changes;
    }

    /// <summary>
    /// The repository path of a document named by its project-relative path ("Brake/Hazards.strdoc"): the path that
    /// <see cref="CommitReceipts.ProjectRelativePath"/> maps back to it through the projects of HEAD's tree. A path no
    /// project claims, or a folder that is not a repository, is kept as given.
    /// </summary>
    private static string GitPath(string repoRoot, string documentPath)
    {
        if (!LibGit2Sharp.Repository.IsValid(repoRoot))
        {
            return documentPath;
        }
        using var repo = new LibGit2Sharp.Repository(repoRoot);
        var projects = repo.Head.Tip is { } tip ? CommitReceipts.ProjectsIn(tip.Tree) : [];
        string relative = documentPath.Replace('\\', '/');
        return projects.Where(p => relative.StartsWith(p.Name + "/", StringComparison.OrdinalIgnoreCase))
            .Select(p => p.Prefix + relative[(p.Name.Length + 1)..])
            .FirstOrDefault(gitPath => PathEquals(CommitReceipts.ProjectRelativePath(gitPath, projects), relative)) ?? documentPath;
    }

    private static string RepoRelative(string repoRoot, string path)
    {
        // A relative path is taken to be repo-relative already and is returned unchanged.
        if (!Path.IsPathRooted(path))
        {
            return path;
        }

        // The root must end in exactly one separator, or MakeRelativeUri resolves against the
        // root's parent. For example, base "C:/repo" would turn "C:/repo/docs/a.xml" into
        // "repo/docs/a.xml".
        string root = repoRoot.TrimEnd(Path.DirectorySeparatorChar);
        Uri rootUri = new Uri(root + Path.DirectorySeparatorChar);
        var full = new Uri(path);
        // MakeRelativeUri escapes characters. For example, "docs/a%20b.xml" becomes "docs/a b.xml"
        // after unescaping.
        return Uri.UnescapeDataString(rootUri.MakeRelativeUri(full).ToString());
    }

    private static string Short(string sha) => sha.Length >= 7 ? sha[..7] : sha;
}
