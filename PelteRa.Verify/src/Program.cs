using System.Security.Cryptography;
using System.Text.Json;
using PelteRa.Assessment.Core.Versioning;
using PelteRa.Services.Governance;
using PelteRa.Services.Identity;
using LibGitRepository = LibGit2Sharp.Repository;

namespace PelteRa.Verify;

/// <summary>PelteRa's reference verifier: an independent computer, or a developer, recomputes the project's governance state and reports every finding.
/// Exit code 0 = no findings, 1 = findings, 2 = error.
/// <para>
/// Two ways to use it. Pointed at a project <b>working tree</b> it verifies exactly what is on disk. Pointed at <b>git</b> it reconstructs the project at a
/// commit without checking it out, so it can verify a <b>bare</b> repository, for example from a hook. The findings are the same either way; only the
/// source of the files differs.
/// </para>
/// </summary>
public static class Program
{
    public const int EXIT_OK = 0;
    public const int EXIT_FINDINGS = 1;
    public const int EXIT_ERROR = 2;

    /// <summary>
    /// The all-zero id git sends on pre-receive for a side that does not exist: as the old value it
    /// marks a newly created reference, as the new value a deletion.
    /// </summary>
    private const string ZeroSha = "0000000000000000000000000000000000000000";

    private const string USAGE = """
        peltera-verify — verify a PelteRa project's governance records

          peltera-verify <working-tree> [--commits N] [--json]
              Verify the project as checked out: seals, sign-offs, policy, trust records, waivers,
              out-of-app changes, commit signatures and the activity log chain.
          peltera-verify --git <repository> --ref <commit-or-ref> [--since <commit>] [--commits N] [--json]
              Verify the project as it is at a commit, without a checkout (works on a bare repository).
          peltera-verify --hook [--git <repository>]
              pre-receive mode: read 'old new ref' lines from stdin; refuse non-fast-forward updates and
              branch deletions; verify each pushed commit's state. Exit 1 rejects the push.

          peltera-verify -Y sign|find-principals|verify|check-novalidate ...
              ssh-keygen's interface, for git's gpg.ssh.program: commits made at a terminal are signed with the
              key enrolled on this computer and verified against the project's allowed_signers.

        Exit codes: 0 no findings, 1 findings (or a rejected push), 2 error.

        """;

    public static int Main(string[] args) => Run(args, Console.Out);

    /// <summary>
    /// Every failure, including a bad option or a missing repository, becomes exit code 2 here, so
    /// a hook never mistakes an error for a finding or for acceptance.
    /// </summary>
    public static int Run(string[] args, TextWriter output, TextReader? stdin = null)
    {
        try
        {
            // Git's gpg.ssh.program interface. Checked before Options.Parse: ssh-keygen flags like -Y must not be mistaken for a project path.
            if (SshKeygenCompat.IsKeygenInvocation(args))
                return SshKeygenCompat.Run(args, output, stdin ?? Console.In);

            var o = Options.Parse(args);
            if (o.Help)
            {
                output.Write(USAGE);
                return EXIT_OK;
            }
            // Without --git the repository comes from GIT_DIR, which git sets when it runs a hook,
            // and falls back to the current directory.
            if (o.Hook)
                return Hook(o.Git ?? Environment.GetEnvironmentVariable("GIT_DIR") ?? Directory.GetCurrentDirectory(),
                    stdin ?? Console.In, output, o);

            // --ref switches to git mode; the repository is --git, or else the positional path, or
            // else the current directory.
            var report = o.Ref != null
                ? VerifyRef(o.Git ?? o.Path ?? Directory.GetCurrentDirectory(), o.Ref, o.Commits, o.Since)
                : VerifyWorkingTree(o.Path ?? Directory.GetCurrentDirectory(), o.Commits);

            return Report(report, output, o.Json);
        }
        catch (Exception ex)
        {
            output.WriteLine("error: " + ex.Message);
            return EXIT_ERROR;
        }
    }

    /// <summary>The project as checked out at <paramref name="workingTree"/>.</summary>
    public static GovernanceReport VerifyWorkingTree(string workingTree, int commits)
    {
        // Made absolute so the reported paths do not depend on the current directory.
        var root = Path.GetFullPath(workingTree);
        if (!Directory.Exists(root))
            throw new DirectoryNotFoundException($"'{workingTree}' is not a directory.");

        // Both branches yield root, so the working tree is always passed as the repository whether
        // or not it is a git repository.
        var repo = LibGitRepository.IsValid(root) ? root : root;
        var verifier = new GovernanceVerifier(audit: null!, trust: null!, policy: null!);
        return verifier.Verify(root, DiscoverDocuments(root), CliUser.Instance, repo, startCommitSha: null, commitsInspected: commits);
    }

    /// <summary>The project as it is at a commit, without a checkout: the commit's tree is written to a scratch directory and verified there.</summary>
    public static GovernanceReport VerifyRef(string repository, string reference, int commits, string? since = null, bool judgeReceipts = true)
    {
        using var repo = new LibGitRepository(repository);
        // A full or abbreviated id resolves through the typed lookup; a reference name such as
        // HEAD or refs/heads/main resolves through the untyped one and must point at a commit.
        var commit = repo.Lookup<LibGit2Sharp.Commit>(reference) ?? repo.Lookup(reference) as LibGit2Sharp.Commit
                     ?? throw new ArgumentException($"'{reference}' is not a commit of '{repository}'.");

        // Reconstruct the project for this commit where the service reads files.
        var scratch = Path.Combine(Path.GetTempPath(), "peltera-verify", Guid.NewGuid().ToString("N"));
        // The scratch directory is removed whether verification succeeds or throws.
        try
        {
            Materialize(repo, commit.Tree, scratch);
            var verifier = new GovernanceVerifier(audit: null!, trust: null!, policy: null!);
            return verifier.Verify(scratch, DiscoverDocuments(scratch), CliUser.Instance, repository,
                startCommitSha: commit.Sha, commitsInspected: commits, stopBeforeSha: since, judgeReceipts: judgeReceipts);
        }
        finally
        {
            // A failed delete leaves the copy behind rather than replacing the verification result
            // with a cleanup error.
            try { Directory.Delete(scratch, recursive: true); }
            catch (IOException) { /* left behind in the temp directory */ }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>A pre-receive hook. For each pushed reference: a branch deletion or a non-fast-forward branch update is refused outright, so the signed
    /// commits the history holds can never be rewritten away. Every new commit's project state is then verified, and a push introducing findings is
    /// refused.</summary>
    public static int Hook(string repository, TextReader stdin, TextWriter output, Options o)
    {
        // During pre-receive git keeps the pushed objects in a quarantine directory (GIT_OBJECT_DIRECTORY), the repository's own in
        // GIT_ALTERNATE_OBJECT_DIRECTORIES; libgit2 reads neither, so the hook runs on a scratch repository borrowing both stores.
        var pushed = Environment.GetEnvironmentVariable("GIT_OBJECT_DIRECTORY");
        if (pushed == null)
            return HookOn(repository, stdin, output, o);
        var view = LibGitRepository.Init(Path.Combine(Path.GetTempPath(), "peltera-verify", Guid.NewGuid().ToString("N")), isBare: true);
        try
        {
            File.WriteAllLines(Path.Combine(view, "objects", "info", "alternates"),
                [pushed, .. (Environment.GetEnvironmentVariable("GIT_ALTERNATE_OBJECT_DIRECTORIES") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)]);
            return HookOn(view, stdin, output, o);
        }
        finally
        {
            try { Directory.Delete(view, recursive: true); }
            catch (IOException) { /* left behind in the temp directory */ }
            catch (UnauthorizedAccessException) { }
        }
    }

    private static int HookOn(string repository, TextReader stdin, TextWriter output, Options o)
    {
        var errors = new List<string>();
        var reports = new List<string>();

        using var repo = new LibGitRepository(repository);
        // Each stdin line is "old new ref"; a line without exactly three fields is skipped, not
        // refused.
        for (string? line; (line = stdin.ReadLine()) != null;)
        {
            var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 3) continue;
            var (oldSha, newSha, refName) = (parts[0], parts[1], parts[2]);
            var isBranch = refName.StartsWith("refs/heads/", StringComparison.Ordinal);

            // A deletion of a tag or other non-branch reference is let through without
            // verification.
            if (newSha == ZeroSha)
            {
                if (isBranch)
                    errors.Add($"{refName}: deleting a governed branch is not allowed; its records are history");
                continue;
            }

            // A fast-forward is exactly the case where the old tip is the merge base of old and
            // new. If either commit cannot be found the fork point is null and the update is
            // treated as non-fast-forward.
            if (oldSha != ZeroSha && isBranch)
            {
                var oldCommit = repo.Lookup<LibGit2Sharp.Commit>(oldSha);
                var newCommit = repo.Lookup<LibGit2Sharp.Commit>(newSha);
                var forkPoint = oldCommit != null && newCommit != null ? repo.ObjectDatabase.FindMergeBase(oldCommit, newCommit) : null;
                if (forkPoint?.Sha != oldSha)
                {
                    errors.Add($"{refName}: non-fast-forward update ({oldSha[..7]} → {newSha[..7]}) rewrites governed history and is refused outright");
                    continue; // nothing new to verify: the push is already refused
                }
            }

            // An updated reference is judged only across its new commits; a new one is verified whole.
            var isNew = oldSha == ZeroSha;
            // For an update the old tip is passed as --since and receipts are judged; a new
            // reference has no old tip, so it is verified whole and receipts are not judged.
            var report = VerifyRef(repository, newSha, o.Commits, isNew ? null : oldSha, judgeReceipts: !isNew);
            reports.Add($"== {refName} @ {newSha[..7]}: {report.Summary}");
            reports.AddRange(report.Lines.Select(l => "   " + l));
            if (report.Findings > 0)
                errors.Add($"{refName}: {report.Findings} finding(s) at {newSha[..7]}");
        }

        // All reports print before the verdict so the pusher sees every finding, not only the
        // first refused reference.
        foreach (var r in reports) output.WriteLine(r);
        if (errors.Count == 0)
        {
            output.WriteLine("peltera-verify: accepted");
            return EXIT_OK;
        }
        output.WriteLine("peltera-verify: REJECTED");
        foreach (var e in errors) output.WriteLine("  - " + e);
        return EXIT_FINDINGS;
    }

    private static int Report(GovernanceReport report, TextWriter output, bool json)
    {
        if (json)
        {
            // Ok mirrors the exit code: true exactly when there are no findings.
            var result = new
            {
                Ok = report.Findings == 0,
                report.Summary,
                report.Findings,
                report.BaselinesVerified,
                report.BaselinesBroken,
                report.Lines
            };
            output.WriteLine(JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
        }
        else
            foreach (var line in report.Lines)
                output.WriteLine(line);

        return report.Findings == 0 ? EXIT_OK : EXIT_FINDINGS;
    }

    /// <summary>Every PelteRa project under <paramref name="root"/>, found by its container, paired with its documents, each named by the project and
    /// its path relative to the project's directory.</summary>
    public static IReadOnlyList<ProjectDocumentRef> DiscoverDocuments(string root)
    {
        var found = new List<ProjectDocumentRef>();
        // Every .ssproject file at any depth is a project; its documents are all .strdoc files
        // under its directory, so a nested project's documents are also listed under the outer
        // project.
        foreach (var container in Directory.EnumerateFiles(root, "*.ssproject", SearchOption.AllDirectories))
        {
            // A container inside a .git directory is not part of the project.
            if (container.Contains(Path.DirectorySeparatorChar + ".git" + Path.DirectorySeparatorChar)) continue;

            var projectRef = Path.GetFileNameWithoutExtension(container);
            var projectDir = Path.GetDirectoryName(container)!;
            foreach (var doc in Directory.EnumerateFiles(projectDir, "*.strdoc", SearchOption.AllDirectories))
            {
                // Forward slashes keep document names the same on Windows and Unix, for example a
                // file at sub\a.strdoc under project P becomes P/sub/a.strdoc.
                var relative = Path.GetRelativePath(projectDir, doc).Replace(Path.DirectorySeparatorChar, '/');
                found.Add(new ProjectDocumentRef(projectRef + "/" + relative, doc, null));
            }
        }
        return found;
    }

    /// <summary>Write a commit's tree to <paramref name="target"/>, so the service's file reads see that version of the project.</summary>
    private static void Materialize(LibGitRepository repo, LibGit2Sharp.Tree tree, string target)
    {
        Directory.CreateDirectory(target);
        // Only blobs and subtrees are written; submodule entries are skipped. Symbolic links are
        // written as ordinary files holding the link target text.
        foreach (var entry in tree)
        {
            var path = Path.Combine(target, entry.Name);
            switch (entry.TargetType)
            {
                case LibGit2Sharp.TreeEntryTargetType.Blob:
                    using (var content = ((LibGit2Sharp.Blob)entry.Target).GetContentStream())
                    using (var writer = File.Create(path))
                        content.CopyTo(writer);
                    break;
                case LibGit2Sharp.TreeEntryTargetType.Tree:
                    Materialize(repo, (LibGit2Sharp.Tree)entry.Target, path);
                    break;
            }
        }
    }

    /// <summary>The asserted identity of the person running the verifier: nothing.</summary>
    private sealed class CliUser : ICurrentUser
    {
        public static readonly CliUser Instance = new();
        /// <summary>
        /// The verifier asserts no person: it holds no key, is not enrolled and signs only at the
        /// claimed tier.
        /// </summary>
        public string UserId => "peltera-verify";
        public string DisplayName => "peltera-verify";
        public string Email => string.Empty;
        public string Method => "claimed";
        public ESigningTier Tier => ESigningTier.Claimed;
        public bool IsEnrolled => false;
        public string? KeyId => null;
        public KeyEnrollment? Enrollment => null;
        public ISigningService CreateSigner(string vetting) => new ClaimedSigningService();
        public ECDsa OpenPrivateKey() => throw new InvalidOperationException("peltera-verify holds no key.");
    }

    public sealed class Options
    {
        /// <summary>
        /// Default history depth for commit signature checks when --commits is absent.
        /// </summary>
        public int Commits = 200;
        public string? Path, Git, Ref, Since;
        public bool Json, Hook, Help;

        public static Options Parse(string[] args)
        {
            var o = new Options();
            for (var i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                switch (arg)
                {
                    case "--json": o.Json = true; break;
                    case "--hook": o.Hook = true; break;
                    case "--help" or "-h" or "/?": o.Help = true; break;
                    case "--git": o.Git = Next(args, ref i, arg); break;
                    case "--ref": o.Ref = Next(args, ref i, arg); break;
                    case "--since": o.Since = Next(args, ref i, arg); break;
                    // A value that is not an integer throws and so ends as exit code 2.
                    case "--commits": o.Commits = int.Parse(Next(args, ref i, arg)); break;
                    default:
                        // Any other argument starting with a dash is refused rather than taken as
                        // a path, so a typo in an option name is reported.
                        if (arg.StartsWith("-", StringComparison.Ordinal))
                            throw new ArgumentException("Unknown option '" + arg + "'.\n\n" + USAGE);
                        if (o.Path != null)
                            throw new ArgumentException("Unexpected argument '" + arg + "'.\n\n" + USAGE);
                        o.Path = arg;
                        break;
                }
            }
            return o;
        }

        private static string Next(string[] args, ref int i, string option)
        {
            if (i + 1 >= args.Length)
                throw new ArgumentException(option + " needs a value.\n\n" + USAGE);
            return args[++i];
        }
    }
}
