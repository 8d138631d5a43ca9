using System.Security.Cryptography;
using System.Text;
using LibGit2Sharp;
using PelteRa.Assessment.Core;
using PelteRa.Assessment.Core.Versioning;
using PelteRa.Services.Identity;

namespace PelteRa.Services.Git;

/// <summary>The verdict on one commit's signature: signed or not; whether the signature is real and from a key this project
///          enrolled and had not revoked or outlived at the moment it committed.</summary>
public sealed record CommitSignatureVerdict(string Sha, string Summary, string Author, DateTimeOffset WhenUtc,
                                            bool Signed, bool Ok, string Reason, string KeyId);

/// <summary>Commit signing, verification and audit. The signature travels in the commit object's "gpgsig" header, between the
///          committer line and the message; the commit object is written through the object database, so a stock git reads
///          and verifies these commits.</summary>
public static class SignedCommits
{
    /// <summary>The commit-object header the signature travels in, as git names it.</summary>
    public const string FIELD = "gpgsig";

    /// <summary>Tests only: the signer CurrentSigner consults first, ahead of the identity on disk and of the session key.</summary>
    public static Func<ICommitSigner> SignerOverride { get; set; }

    /// <summary>What this process will sign commits with: the assessor's identity on this machine -- its CNG key for a hardware
    ///          identity, otherwise the session key unlocked for it. Null (unsigned) where there is neither, or off Windows.</summary>
    public static ICommitSigner CurrentSigner()
    {
        // The override wins even on non-Windows machines and even when there is no identity on
        // disk.
        if (SignerOverride != null)
            return SignerOverride();

        var identity = SigningIdentity.Load();
        if (identity == null || !OperatingSystem.IsWindows())
            return null;
        if (identity.Tier == ESigningTier.TpmHello)
            return new CngCommitSigner(identity);

        // Any other identity signs with the session key its holder unlocked on this machine -- and only with
        //  one whose holder is the identity's: another assessor's session key, or a leftover from a deleted
        //  identity, stays unused rather than signing in this identity's name.
        var session = SessionKeys.Current();
        // Identity is matched by key id, so a session key only signs for the identity whose KeyId
        // it holds.
        return session != null && session.HolderKeyId == identity.KeyId ? new SessionCommitSigner(session) : null;
    }

    /// <summary>Commits like repo.Commit does -- same arguments, same parents from HEAD and any in-progress merge, same effect
    ///          on HEAD and a pending merge -- except that the commit object is signed: built by hand with its gpgsig header,
    ///          written through the object database, then wired to whatever HEAD named. signer null consults CurrentSigner;
    ///          with no signer at all, LibGit2Sharp's own unsigned commit is made. Returns the created commit either way.</summary>
    public static Commit Commit(Repository repo, string message, Signature author, Signature committer,
                                ICommitSigner signer = null)
    {
        signer ??= CurrentSigner();
        if (signer == null)
            return repo.Commit(message, author, committer);
        try
        {
            return CommitSigned(repo, message, author, committer, signer);
        }
        catch (Exception exc) when (exc is CryptographicException or InvalidOperationException or PlatformNotSupportedException)
        {
            // the key could not be used -- the commit is worth more than the signature, so it is made unsigned
            return repo.Commit(message, author, committer);
        }
    }

    /// <summary>Exactly the bytes git stores and hashes for a commit object whose parent list is parents, in the order given --
    ///          no gpgsig header, and the message cleaned up by Prettify.</summary>
    public static string BuildCommitContent(ObjectId tree, IEnumerable<ObjectId> parents,
                                            Signature author, Signature committer, string message)
    {
        var text = new StringBuilder();

        text.Append("tree ").Append(tree.Sha).Append('\n');
        foreach (var parent in parents)
            text.Append("parent ").Append(parent.Sha).Append('\n');
        text.Append("author ").Append(Format(author)).Append('\n');
        text.Append("committer ").Append(Format(committer)).Append('\n');
        text.Append('\n').Append(Prettify(message));

        return text.ToString();
    }

    /// <summary>A commit's signature and the signed bytes it covers -- null when there is none, or when libgit2 cannot extract it.</summary>
    public static (string Signature, string SignedData)? Extract(Repository repo, Commit commit)
    {
        try
        {
            var info = LibGit2Sharp.Commit.ExtractSignature(repo, commit.Id, FIELD);

            // An empty signature is treated as no signature, so such a commit is judged "not
            // signed".
            return !string.IsNullOrEmpty(info.Signature) ? (info.Signature, info.SignedData) : null;
        }
        catch (LibGit2SharpException)
        {
            return null;
        }
    }

    /// <summary>The verdict on one commit's own signature: is there one; is it an ssh-keygen -Y sign "git" signature this version
    ///          reads; does it verify, with a key this project enrolled, and was that key enrolled, not revoked and not expired
    ///          at the moment of the commit.</summary>
    public static CommitSignatureVerdict Judge(Repository repo, Commit commit, TrustStore trust)
    {
        string summary = commit.MessageShort;
        string author = commit.Committer.Name + " <" + commit.Committer.Email + ">";
        DateTimeOffset when = commit.Committer.When;
        (string Signature, string SignedData)? blocks = Extract(repo, commit);

        if (blocks == null)
            return new CommitSignatureVerdict(commit.Sha, summary, author, when, false, false, "not signed", null);

        SshSignature.Parsed parsed = SshSignature.TryParse(blocks.Value.Signature);

        if (parsed == null)
            return new CommitSignatureVerdict(commit.Sha, summary, author, when, true, false,
                                              "signed, but not with an SSH signature this version can read", null);

        string keyId;
        ECDsa key;

        try
        {
            key = SshSignature.ImportPublicKeyBlob(parsed.PublicKeyBlob);
            keyId = EcdsaSignatures.KeyIdOf(EcdsaSignatures.ExportPublicKey(key));
        }
        catch (Exception exc) when (exc is FormatException or CryptographicException)
        {
            return new CommitSignatureVerdict(commit.Sha, summary, author, when, true, false,
                                              "signed with a key type this version does not support", null);
        }

        using (key)
        {
            // Up to the last tick of the committing second: git records commit times in whole seconds.
            KeyEnrollment enrolment = trust.Find(keyId);
            // The committing second is widened to its last tick because git stores commit times in
            // whole seconds, so a key enrolled later within that same second still counts as
            // valid; for 12:00:05, validity is checked at 12:00:05.9999999.
            EKeyValidity validity = trust.Validity(keyId, when.AddSeconds(1).AddTicks(-1));
            string refusal = validity switch
            {
                EKeyValidity.Unknown  => $"signed with key {keyId}, which is not enrolled in this project",
                EKeyValidity.NotYetEnrolled  => $"signed with key {keyId} before it was enrolled",
                EKeyValidity.Revoked      => $"signed with key {keyId} after it was revoked",
                EKeyValidity.Expired      => $"signed with session key {keyId} after it expired",
                _ => null
            };

            if (refusal != null)
                return new CommitSignatureVerdict(commit.Sha, summary, author, when, true, false, refusal, keyId);

            // Validity is settled before the cryptographic check, so a verdict can name a key as
            // revoked or unenrolled without verifying; SignedData is the commit object without its
            // gpgsig header, which is what the signer was given.
            return SshSignature.Verify(key, Encoding.UTF8.GetBytes(blocks.Value.SignedData), blocks.Value.Signature,
                                       "git")
                 ? new CommitSignatureVerdict(commit.Sha, summary, author, when, true, true, $"verified: {enrolment.DisplayName}, key {keyId}", keyId)
                 : new CommitSignatureVerdict(commit.Sha, summary, author, when, true, false, $"the signature does not verify with key {keyId}", keyId);
        }
    }

    /// <summary>Verdicts on the commits reachable from startCommitSha (HEAD when null), newest first, at most maxCommits of them.
    ///          Signed commits are always listed; unsigned ones only where mustBeSigned says they should have been signed.</summary>
    public static IReadOnlyList<CommitSignatureVerdict> Audit(string repoRoot, TrustStore trust,
                                                              Func<Repository, Commit, bool> mustBeSigned,
                                                              int maxCommits = 200, string startCommitSha = null)
    {
        List<CommitSignatureVerdict> verdicts = new();

        using (Repository repo = new(repoRoot))
        {
            Commit start = startCommitSha != null ? repo.Lookup<Commit>(startCommitSha) : repo.Head.Tip;

            // A start sha that does not resolve, or an unborn HEAD, yields an empty list instead
            // of throwing.
            if (start == null)
                return verdicts;

            ICommitLog log = repo.Commits.QueryBy(new CommitFilter { IncludeReachableFrom = start });

            foreach (Commit commit in log.Take(maxCommits))
            {
                CommitSignatureVerdict verdict = Judge(repo, commit, trust);

                // Every commit is judged, even unsigned ones that end up dropped; maxCommits caps
                // how many are walked, not how many are returned.
                if (verdict.Signed || mustBeSigned(repo, commit))
                    verdicts.Add(verdict);
            }
        }

        return verdicts;
    }

    /// <summary>Whether commit touches, against its first parent, any path isGoverned accepts (given the repo-relative,
    ///          forward-slash path, old or new).</summary>
    public static bool TouchesGovernedPaths(Repository repo, Commit commit, Func<string, bool> isGoverned)
    {
        Tree previous = commit.Parents.FirstOrDefault()?.Tree;

        using TreeChanges changes = repo.Diff.Compare<TreeChanges>(previous, commit.Tree);
        // Both paths are tested so that renames and deletions out of a governed path count; with
        // no parent, previous is null and every file in the commit shows as added.
        return changes.Any(c => isGoverned(c.Path.Replace('\\', '/')) ||
                                isGoverned(c.OldPath.Replace('\\', '/')));
    }

    private static Commit CommitSigned(Repository repo, string message, Signature author, Signature committer, ICommitSigner signer)
    {
        Tree tree = repo.ObjectDatabase.CreateTree(repo.Index);
        List<ObjectId> parents = new();

        if (repo.Head.Tip != null)
            parents.Add(repo.Head.Tip.Id);
        // A merge being concluded takes MERGE_HEAD as its second parent.
        Reference mergeHead = repo.Refs["MERGE_HEAD"];

        // The second parent is added only when MERGE_HEAD parses as an object id; a MERGE_HEAD
        // that does not parse still gets removed below, leaving a commit with one parent.
        if (mergeHead != null && ObjectId.TryParse(mergeHead.TargetIdentifier, out ObjectId other) && other != null)
            parents.Add(other);

        // Parent order must match repo.Commit: HEAD's tip first, then MERGE_HEAD, because the
        // signed bytes and the commit's hash depend on that order.
        string content = BuildCommitContent(tree.Id, parents, author, committer, message);
        string signature = signer.Sign(Encoding.UTF8.GetBytes(content));
        // The signature covers exactly the bytes of content, and CreateCommitWithSignature inserts
        // the header into that same text, so content must never be rebuilt between signing and
        // writing.
        Commit commit = repo.Lookup<Commit>(repo.ObjectDatabase.CreateCommitWithSignature(content, signature, FIELD));

        // Writing the commit object moves no reference: advance the branch HEAD names (creating it for a first
        //  commit), or HEAD itself when it is detached.
        if (repo.Refs.Head is SymbolicReference head)
        {
            string name = head.TargetIdentifier;

            // An unborn branch has no reference yet, so it is created instead of updated; the
            // reflog prefixes follow the ones git itself writes.
            if (repo.Refs[name] == null)
                repo.Refs.Add(name, commit.Id, "commit (initial): " + commit.MessageShort);
            else
                repo.Refs.UpdateTarget(name, commit.Id.Sha, "commit: " + commit.MessageShort);
        }
        else
            repo.Refs.UpdateTarget("HEAD", commit.Id.Sha, "commit: " + commit.MessageShort);

        // Removing MERGE_HEAD concludes the merge as repo.Commit would; this happens only after
        // the commit and ref update have succeeded.
        if (mergeHead != null)
            repo.Refs.Remove(mergeHead);

        return commit;
    }

    private static string Format(Signature s)
    {
        TimeSpan offset = s.When.Offset;
        string sign = offset < TimeSpan.Zero ? "-" : "+";
        offset = offset.Duration();

        // Git's header form is "Name <email> seconds +hhmm"; an offset of -5:30 becomes "-0530",
        // since Duration makes hours and minutes non-negative and the sign is written separately.
        return $"{s.Name} <{s.Email}> {s.When.ToUnixTimeSeconds()} {sign}{offset.Hours:00}{offset.Minutes:00}";
    }

    //  Trailing whitespace off every line, leading and trailing blank lines off, exactly one trailing newline.
    private static string Prettify(string message)
    {
        // Lines are split on LF after folding CRLF, so Windows line endings never reach the hashed
        // object; a null message becomes a lone "\n".
        List<string> lines = (message ?? string.Empty).Replace("\r\n", "\n").Split('\n').Select(l => l.TrimEnd()).ToList();

        while (lines.Count > 0 && lines[0].Length == 0)
            lines.RemoveAt(0);
        while (lines.Count > 0 && lines[^1].Length == 0)
            lines.RemoveAt(lines.Count - 1);

        // An all-blank message still ends as a single newline, so content always ends in exactly
        // one "\n".
        return string.Join('\n', lines) + "\n";
    }

    /// <summary>Signs with the identity's key as CNG holds it on this machine.</summary>
    private sealed class CngCommitSigner : ICommitSigner
    {
        private readonly SigningIdentity m_identity;

        public CngCommitSigner(SigningIdentity identity)
        {
            m_identity = identity;
            KeyId = identity.KeyId;
        }

        public string KeyId { get; }

        public string Sign(byte[] commitContent)
        {
            // Checked again here because Sign may run without going through CurrentSigner's
            // platform test.
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException();

            using ECDsa key = CngKeyStore.Open(m_identity.KeyReference, m_identity.Tier);

            return SshSignature.Sign(key, commitContent, "git");
        }
    }
}
