/*
 * Each test owns a WorkingCopy, a temporary folder that by default becomes a git repository
 * through GitService. The test writes files and commits them, then reads results back through the
 * program's services: history, status, tags, per-item history, audit logs, the approval sidecar
 * and line diffs. WorkingCopy.Commit writes a file and commits the whole tree in one step. Dispose
 * clears file attributes before deleting, so the folder can always be removed.
 */
using System.Xml.Linq;
using PelteRa.Assessment.Core.StructuredDocuments;
using PelteRa.Assessment.Core.Versioning;
using PelteRa.Services.Git;
using PelteRa.Services.Governance;
using Utilities.DotNet.Services;

namespace PelteRa.Services.Tests;

/// <summary>A scratch folder put under version control by the program's own GitService, deleted afterwards.</summary>
public sealed class WorkingCopy : IDisposable
{
    /// <summary>
    /// A caller may pass an existing folder. With init false the folder stays a plain directory, so
    /// a test can run InitRepository itself.
    /// </summary>
    public WorkingCopy(string? root = null, bool init = true)
    {
        Root = root ?? Directory.CreateTempSubdirectory("peltera-git-").FullName;
        if (init)
            new GitService().InitRepository(Root);
    }

    public string Root { get; }

    /// <summary>
    /// Paths are written with forward slashes and converted to the platform separator, so
    /// "P/doc.txt" works on every OS.
    /// </summary>
    public string PathOf(string relative) => Path.Combine(Root, relative.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>Writes <paramref name="content"/> to <paramref name="relative"/> and commits everything, as "Commit" does.</summary>
    public void Commit(string relative, string content, string message)
    {
        // Parent folders are created first, so a nested path works in a fresh repository.
        Directory.CreateDirectory(Path.GetDirectoryName(PathOf(relative))!);
        File.WriteAllText(PathOf(relative), content);
        new GitService().Commit(Root, message);
    }

    public void Dispose()
    {
        // git marks its object files read-only.
        foreach (var file in Directory.EnumerateFiles(Root, "*", SearchOption.AllDirectories))
            File.SetAttributes(file, FileAttributes.Normal);
        // Without resetting the attributes first, this recursive delete fails on read-only files
        // on Windows.
        Directory.Delete(Root, recursive: true);
    }
}

public sealed class GitTests
{
    /// <summary>"Set repository here" makes a repository with .gitignore and an initial commit; a second time is refused.</summary>
    [Fact]
    public void InitRepository_PutsTheProjectUnderVersionControl()
    {
        using var copy = new WorkingCopy(init: false);
        Directory.CreateDirectory(copy.PathOf("P"));
        var git = new GitService();

        git.InitRepository(copy.Root);

        // Discovery starts in the subfolder P and still returns the root, so it searches upward.
        Assert.Equal(copy.Root, git.DiscoverRepositoryRoot(copy.PathOf("P")));
        Assert.True(File.Exists(copy.PathOf(".gitignore")));
        // The new repository holds exactly one commit, the initial one.
        Assert.Equal("Initial commit", Assert.Single(new GitHistoryService().GetHistory(copy.Root)).Message);
        Assert.Throws<InvalidOperationException>(() => git.InitRepository(copy.Root));
    }

    /// <summary>A version holds only the selected files, tags a baseline when asked, goes through the commit audit
    /// (unsigned off Windows), and a version with nothing changed is refused.</summary>
    [Fact]
    public void CreateProjectVersion_CommitsTheSelectedFilesThroughTheCommitAudit()
    {
        using var copy = new WorkingCopy();
        File.WriteAllText(copy.PathOf("hazards.txt"), "H1 brake failure");
        File.WriteAllText(copy.PathOf("notes.txt"), "draft");
        var versioning = new DocumentVersioningService();
        // Only the summary varies between calls. Docs produces the "[DOCS]" prefix checked at 253,
        // and CreateBaseline produces the tag checked at 256.
        VersionRequest Request(string summary) => new(EVersionChangeType.Docs, summary, "Review", null, null, "REQ-7",
            new[] { copy.PathOf("hazards.txt") }, CreateBaseline: true, PushAfterCommit: false);

        var version = versioning.CreateProjectVersion(copy.Root, Request("Hazard log reviewed"));

        Assert.Equal("[DOCS] Hazard log reviewed", version.Message);
        // The commit contains hazards.txt alone, and notes.txt remains the only pending change.
        Assert.Equal(new[] { "hazards.txt" }, new GitHistoryService().GetChangedFiles(copy.Root, version.Sha).Select(f => f.FilePath));
        Assert.Equal("notes.txt", Assert.Single(new GitStatusService().GetPendingChanges(copy.Root)).FilePath);
        Assert.Contains(new GitHistoryService().GetTags(copy.Root), t => t.CommitSha == version.Sha && t.Name.StartsWith("v-" + version.ShortSha));
        // The predicate limits the audit to the new commit. With an empty trust store, the
        // expected verdict is unsigned.
        var verdict = Assert.Single(SignedCommits.Audit(copy.Root, new TrustStore(), (_, c) => c.Sha == version.Sha));
        Assert.False(verdict.Signed);
        Assert.Equal("not signed", verdict.Reason);
        // The second request selects hazards.txt again, which is already committed, so there is
        // nothing to version.
        Assert.Throws<InvalidOperationException>(() => versioning.CreateProjectVersion(copy.Root, Request("Again")));
    }

    /// <summary>A version holds only the selected files; a change staged before stays staged and out of it.</summary>
    [Fact]
    public void CreateProjectVersion_LeavesOtherStagedChangesOut()
    {
        using var copy = new WorkingCopy();
        File.WriteAllText(copy.PathOf("hazards.txt"), "H1 brake failure");
        File.WriteAllText(copy.PathOf("notes.txt"), "draft");
        // notes.txt is staged directly through LibGit2Sharp, and the repository handle is released
        // before the service opens it.
        using (var repo = new LibGit2Sharp.Repository(copy.Root))
            LibGit2Sharp.Commands.Stage(repo, "notes.txt");

        var version = new DocumentVersioningService().CreateProjectVersion(copy.Root, new VersionRequest(EVersionChangeType.Docs,
            "Hazard log reviewed", null, null, null, null, new[] { copy.PathOf("hazards.txt") }, CreateBaseline: false, PushAfterCommit: false));

        Assert.Equal(new[] { "hazards.txt" }, new GitHistoryService().GetChangedFiles(copy.Root, version.Sha).Select(f => f.FilePath));
        // Added means notes.txt is still staged as a new file and did not go into the version.
        Assert.Equal(EFileStatus.Added, Assert.Single(new GitStatusService().GetPendingChanges(copy.Root)).Status);
    }

    /// <summary>An annotated label marks a version; restoring a path brings its labelled content back as a pending change.</summary>
    [Fact]
    public void LabelAndRestore_BringsTheLabelledVersionBack()
    {
        using var copy = new WorkingCopy();
        var git = new GitService();
        copy.Commit("P/doc.txt", "first", "First");
        git.CreateAnnotatedLabel(copy.Root, "Release-1", "First release");
        // The second commit moves the branch past the labelled commit, so restoring it has
        // something to undo.
        copy.Commit("P/doc.txt", "second", "Second");

        Assert.Contains("Release-1", git.GetLabels(copy.Root));
        var labelled = new GitHistoryService().GetTags(copy.Root).Single(t => t.Name == "Release-1").CommitSha;
        // Restoring writes the labelled content into the working tree without committing, which is
        // why it shows as Modified.
        git.RestorePaths(copy.Root, labelled, new[] { "P/doc.txt" });

        Assert.Equal("first", File.ReadAllText(copy.PathOf("P/doc.txt")));
        Assert.Equal(EFileStatus.Modified, Assert.Single(new GitStatusService().GetPendingChanges(copy.Root)).Status);
        Assert.Throws<InvalidOperationException>(() => git.CreateAnnotatedLabel(copy.Root, "Release-1", "again"));
    }

    /// <summary>A document's file history, one item's history inside it, and the activity log (git entries and
    /// the hash-chained audit trail).</summary>
    [Fact]
    public void History_ShowsFileItemAndActivityLog()
    {
        using var copy = new WorkingCopy();
        var id = Guid.NewGuid();
        // The document holds one item, keyed by the fixed id, with a Title attribute whose text
        // changes between commits.
        string Doc(string title) => $"<Root><Item id=\"{id}\"><Attribute name=\"Title\"><Value>{title}</Value></Attribute></Item></Root>";
        copy.Commit("P/doc.strdoc", Doc("Brake fails"), "Add hazard");
        copy.Commit("P/doc.strdoc", Doc("Brake fails silently"), "Reword hazard");

        Assert.Equal(new[] { "Reword hazard", "Add hazard" },
            new GitHistoryService().GetFileHistory(copy.Root, "P/doc.strdoc").Select(v => v.CommitMessage));
        var item = new ItemHistoryService().GetItemHistory(copy.Root, "P/doc.strdoc", id);
        // Item history is newest first. Entry 0 is the rewording, and it carries the old and new
        // Title.
        Assert.Equal(new[] { StrDocChangeKind.Changed, StrDocChangeKind.Added }, item.Select(e => e.Kind));
        Assert.Equal(new StrDocAttributeChange("Title", "Brake fails", "Brake fails silently"), Assert.Single(item[0].AttributeChanges));

        // The audit log is filtered by file name alone, and each entry reports the folder the file
        // sits in.
        var log = ServiceProvider.GetGlobalService<IGitAuditLogService>()
            .GetAuditEntries(copy.Root, new GitAuditFilter { Document = "doc.strdoc" });
        Assert.Equal(new[] { EChangeType.Modified, EChangeType.Added }, log.Select(e => e.Action));
        Assert.Equal("P", log[0].Directory);
        var audit = new ProjectAuditService();
        audit.Append(copy.Root, "Olivia", "version.create", "P/doc.strdoc", "Reword hazard");
        audit.Append(copy.Root, "Olivia", "baseline.create", "P", "B1");
        var trail = audit.Load(copy.Root);
        // Appends are numbered from 1, and Verify checks the hash chain across the entries.
        Assert.Equal(new[] { 1, 2 }, trail.Entries.Select(e => e.Seq));
        Assert.True(trail.Verify().Ok);
    }

    /// <summary>"changes since approved" finds the approved revision of a document saved as the program saves it
    /// (XDocument, UTF-8 with a byte-order mark), whose approval recorded the hash of its bytes on disk.</summary>
    [Fact]
    public void ChangesSinceApproved_FindsTheApprovedRevisionOfASavedDocument()
    {
        using var copy = new WorkingCopy();
        var id = Guid.NewGuid();
        void Save(string title) => XDocument.Parse(
            $"<Root><Item id=\"{id}\"><Attribute name=\"Title\"><Value>{title}</Value></Attribute></Item></Root>").Save(copy.PathOf("P/doc.strdoc"));
        Directory.CreateDirectory(copy.PathOf("P"));
        Save("Brake fails");
        new GitService().Commit(copy.Root, "Approved hazard log");
        // The approval records the hash of the committed bytes, so the service can find that
        // revision again by its hash.
        var record = new DocumentLifecycleRecord("P/doc.strdoc", EDocumentState.Approved,
            DocumentLifecycleService.TryComputeContentHash(copy.PathOf("P/doc.strdoc"))!, "Olivia", DateTimeOffset.UtcNow, []);
        Directory.CreateDirectory(Path.GetDirectoryName(DocumentLifecycleService.SidecarPath(copy.Root, "P/doc.strdoc"))!);
        File.WriteAllText(DocumentLifecycleService.SidecarPath(copy.Root, "P/doc.strdoc"), DocumentLifecycle.ToJson(record));
        // The approved document is changed on disk without a commit, so the current item differs
        // from the approved one.
        Save("Brake fails silently");

        var delta = new ItemHistoryService().GetChangesSinceApproved(copy.Root, "P/doc.strdoc", id);

        Assert.True(delta.Approved);
        Assert.Equal(StrDocChangeKind.Changed, delta.Kind);
    }

    /// <summary>In the layout "Set repository here" makes (repository root = project folder), row history and
    /// "changes since approved" find the document by the project-relative path the editor passes.</summary>
    [Fact]
    public void ItemHistory_InAProjectRepository_FindsTheDocumentByItsProjectRelativePath()
    {
        using var copy = new WorkingCopy();
        var id = Guid.NewGuid();
        string Doc(string title) => $"<Root><Item id=\"{id}\"><Attribute name=\"Title\"><Value>{title}</Value></Attribute></Item></Root>";
        // The project file sits at the repository root. The record's path starts with the project
        // name, but the document lives at the root.
        File.WriteAllText(copy.PathOf("Brake.ssproject"), "<Project />");
        copy.Commit("Hazards.strdoc", Doc("Brake fails"), "Add hazard");
        var record = new DocumentLifecycleRecord("Brake/Hazards.strdoc", EDocumentState.Approved,
            DocumentLifecycleService.TryComputeContentHash(copy.PathOf("Hazards.strdoc"))!, "Olivia", DateTimeOffset.UtcNow, []);
        Directory.CreateDirectory(Path.GetDirectoryName(DocumentLifecycleService.SidecarPath(copy.Root, record.Path))!);
        File.WriteAllText(DocumentLifecycleService.SidecarPath(copy.Root, record.Path), DocumentLifecycle.ToJson(record));
        File.WriteAllText(copy.PathOf("Hazards.strdoc"), Doc("Brake fails silently"));

        var history = new ItemHistoryService();
        // Only one commit touched the item, so its history is a single Added entry.
        Assert.Equal(StrDocChangeKind.Added, Assert.Single(history.GetItemHistory(copy.Root, record.Path, id)).Kind);
        // The working file differs from the approved bytes, so the item is reported as Changed.
        Assert.Equal(StrDocChangeKind.Changed, history.GetChangesSinceApproved(copy.Root, record.Path, id).Kind);
    }

    /// <summary>Two versions of a file, fetched from history, compared line by line.</summary>
    [Fact]
    public void FileDiff_ComparesTwoVersionsFromHistory()
    {
        using var copy = new WorkingCopy();
        copy.Commit("req.txt", "a\nb\nc", "One");
        copy.Commit("req.txt", "a\nB\nc\nd", "Two");
        var history = new GitHistoryService();
        // History is newest first: versions[0] is "Two" and versions[1] is "One".
        var versions = history.GetFileHistory(copy.Root, "req.txt");

        // The older content is side A and the newer is side B.
        var diff = new FileDiffService().ComputeDiff(history.GetFileContent(copy.Root, "req.txt", versions[1].CommitSha),
                                                     history.GetFileContent(copy.Root, "req.txt", versions[0].CommitSha));

        // For example, "b" becomes "B": the line is removed then added, and "d" exists only in B.
        Assert.Equal(new[] { "=a", "-b", "+B", "=c", "+d" },
            diff.Select(l => (l.Kind switch { EFileDiffLineKind.Added => "+", EFileDiffLineKind.Removed => "-", _ => "=" }) + l.Text));
        Assert.Equal((4, (int?)null), (diff[4].LineNumberB!.Value, diff[4].LineNumberA));
    }
}
