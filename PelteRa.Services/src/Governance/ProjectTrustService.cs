using System.Security.Cryptography;
using PelteRa.Assessment.Core.Governance;
using PelteRa.Assessment.Core.Versioning;
using PelteRa.Services.Git;
using PelteRa.Services.Identity;

namespace PelteRa.Services.Governance;

/// <summary>
/// The project's trust records, kept with its files under <c>.peltera/trust/</c>: each person's enrolled keys
/// (<c>keys/&lt;user&gt;.json</c>), the signed revocations (<c>revocations.json</c>) and the trust root chain
/// (<c>root.json</c>). A key is enrolled the first time its holder signs something here; the first key enrolled in a
/// project with no trust root becomes its root. Every change is recorded in the activity log.
/// </summary>
public sealed class ProjectTrustService
{
    public const string ACTION_KEY_ENROLLED = "key.enrolled";
    public const string ACTION_KEY_REVOKED = "key.revoked";
    public const string ACTION_KEY_VETTED = "key.vetted";
    public const string ACTION_ROOT_TRANSFERRED = "key.root_transferred";
    public const string ACTION_CLMS_LINKED = "identity.clms_linked";
    public const string ACTION_CLMS_UNLINKED = "identity.clms_unlinked";

    /// <summary>The root file's path inside a project. Its history is also read against this path.</summary>
    public const string ROOT_GIT_PATH = ".peltera/trust/root.json";

    private readonly ProjectAuditService m_audit;

    public ProjectTrustService(ProjectAuditService? audit = null)
    {
        m_audit = audit ?? new ProjectAuditService();
    }

    // ── Paths ──

    /// <summary>The directory the trust records live in.</summary>
    public static string TrustDir(string repoRoot) => Path.Combine(repoRoot, ".peltera", "trust");

    /// <summary>The allowed-signers file git verifies commit signatures against.</summary>
    public static string AllowedSignersPath(string repoRoot) => Path.Combine(TrustDir(repoRoot), "allowed_signers");

    private static string KeysDir(string repoRoot) => Path.Combine(TrustDir(repoRoot), "keys");
    private static string KeyFilePath(string repoRoot, string userId) => Path.Combine(KeysDir(repoRoot), userId + ".json");
    private static string RevocationsPath(string repoRoot) => Path.Combine(TrustDir(repoRoot), "revocations.json");
    private static string RootPath(string repoRoot) => Path.Combine(TrustDir(repoRoot), "root.json");

    // ── Load ──

    /// <summary>
    /// The project's trust store as the files now hold it. Files that cannot be read are left out; what the store
    /// rejects is listed in its findings. Whether a CLMS link vets is the policy's setting, as found.
    /// </summary>
    public TrustStore Load(string repoRoot)
    {
        List<KeyEnrollment> keys = new List<KeyEnrollment>();
        foreach (var file in ReadKeyFiles(repoRoot))
        {
            keys.AddRange(file.Keys);
        }
        var trust = new TrustStore(keys, ReadRevocations(repoRoot), ReadRoot(repoRoot));
        var policyPath = ProjectPolicyService.PolicyPath(repoRoot);
        try
        {
            trust.ClmsLinkVets = File.Exists(policyPath) && (ProjectPolicy.FromJson(File.ReadAllText(policyPath))?.ClmsLinkVetsOrDefault ?? false);
        }
        catch (Exception)
        {
            // An unreadable or unparseable policy gives no vetting through CLMS links.
        }
        return trust;
    }

    /// <summary>
    /// Every trust root the project's git history recorded, oldest first, each named by the commit it was read from.
    /// </summary>
    /// <param name="startCommitSha">The commit history is read back from; null means HEAD.</param>
    public IReadOnlyList<RootVersion> RootHistory(string repoRoot, string? gitRepoRoot = null, string? startCommitSha = null)
    {
        List<RootVersion> versions = new List<RootVersion>();
        foreach (var v in GitFileVersions.OldestFirst(gitRepoRoot ?? repoRoot, startCommitSha, ROOT_GIT_PATH))
        {
            // A version that does not parse has no root to judge and is left out.
            TrustRoot? root = TrustStore.RootFromJson(v.Text);
            if (root is not null)
            {
                versions.Add(new RootVersion(root, v.Sha7));
            }
        }
        return versions;
    }

    // ── Enrolment ──

    /// <summary>
    /// Puts the user's key into the project's records when it is not there yet, with the CLMS link it carries now.
    /// A session key is enrolled together with the key that issued it. Claimed users hold no key: nothing is
    /// written. In a project with no trust root, the first key enrolled becomes the root.
    /// </summary>
    public void EnsureEnrolled(string repoRoot, ICurrentUser user)
    {
        if (user is SessionIdentity session)
        {
            EnsureEnrolled(repoRoot, session.Holder);
        }
        KeyEnrollment? enrollment = user.Enrollment;
        if (enrollment is null)
        {
            return;
        }

        // A file that is there but does not read is never written over: it holds this person's other keys.
        UserKeyFile file = ReadKeyFile(repoRoot, enrollment.UserId)
            ?? (File.Exists(KeyFilePath(repoRoot, enrollment.UserId))
                ? throw new InvalidOperationException($"The records of {enrollment.DisplayName}'s keys cannot be read.")
                : new UserKeyFile(enrollment.UserId, Array.Empty<KeyEnrollment>()));
        if (file.Keys.All(k => k.KeyId != enrollment.KeyId))
        {
            WriteKeyFile(repoRoot, enrollment.UserId, file with { Keys = file.Keys.Append(enrollment).ToList() });
            m_audit.Append(repoRoot, user.DisplayName, ACTION_KEY_ENROLLED, enrollment.KeyId,
                $"{user.DisplayName}'s key {enrollment.KeyId} ({SigningTiers.Describe(enrollment.Method)}) was enrolled in this project");
        }

        // The origin of the chain is taken as given, so it carries no signature.
        if (enrollment.IssuedByKeyId is null && Load(repoRoot).Root is null)
        {
            var root = new TrustRoot(enrollment.KeyId, enrollment.UserId, enrollment.DisplayName, DateTimeOffset.UtcNow,
                Reason: "first key enrolled in this project");
            WriteRoot(repoRoot, root);
        }
    }

    /// <summary>
    /// The signing service for this user in this project: the user's own signer, stamped with the vetting the
    /// project's records give their key, judged against the project's trust store.
    /// </summary>
    public CompositeSigningService SigningFor(string repoRoot, ICurrentUser user)
    {
        TrustStore trust = Load(repoRoot);
        KeyEnrollment? enrolled = user.KeyId is null ? null : trust.Find(user.KeyId);
        string vetting = enrolled is null ? SigningTiers.VETTING_SELF : trust.EffectiveVetting(enrolled);
        return new CompositeSigningService(user.CreateSigner(vetting), trust);
    }

    // ── Trust administration ──

    /// <summary>
    /// Revokes a key from now on, signed by the user: their own key, or any key when they hold the trust root.
    /// Signatures the key made before now stand.
    /// </summary>
    public KeyRevocation Revoke(string repoRoot, string keyId, string? reason, ICurrentUser user)
    {
        TrustStore trust = Load(repoRoot);
        KeyEnrollment target = trust.Find(keyId) ?? throw new InvalidOperationException($"Key {keyId} is not enrolled in this project.");
        if (user.KeyId is null || (user.KeyId != keyId && !trust.IsRoot(user.KeyId)))
        {
            throw new InvalidOperationException("Only the key's holder or the project's trust root can revoke a key.");
        }

        var revocation = new KeyRevocation(keyId, DateTimeOffset.UtcNow, user.DisplayName, user.KeyId, reason ?? string.Empty, string.Empty);
        revocation = revocation with { Signature = user.SignPayload(TrustStore.RevocationPayload(revocation)) };

        List<KeyRevocation> revocations = ReadRevocations(repoRoot).ToList();
        revocations.Add(revocation);
        Directory.CreateDirectory(TrustDir(repoRoot));
        File.WriteAllText(RevocationsPath(repoRoot), TrustStore.ToJson(revocations));

        m_audit.Append(repoRoot, user.DisplayName, ACTION_KEY_REVOKED, keyId,
            $"{user.DisplayName} revoked {target.DisplayName}'s key {keyId}" + (string.IsNullOrWhiteSpace(reason) ? string.Empty : ": " + reason));
        return revocation;
    }

    /// <summary>
    /// The trust root vouches for a key as the person it claims to be, at <paramref name="vetting"/>, citing
    /// <paramref name="evidence"/> when given. Only the trust root may attest.
    /// </summary>
    public KeyEnrollment Attest(string repoRoot, string keyId, string vetting, ICurrentUser user, string? evidence = null)
    {
        TrustStore trust = Load(repoRoot);
        if (user.KeyId is null || !trust.IsRoot(user.KeyId))
        {
            throw new InvalidOperationException("Only the project's trust root can vouch for a key.");
        }
        KeyEnrollment target = trust.Find(keyId) ?? throw new InvalidOperationException($"Key {keyId} is not enrolled in this project.");

        DateTimeOffset now = DateTimeOffset.UtcNow;
        KeyEnrollment attested = target with
        {
            Vetting = vetting,
            AttestedBy = user.DisplayName,
            AttestedUtc = now,
            AttestedByKeyId = user.KeyId,
            AttestationEvidence = evidence,
            Attestation = user.SignPayload(TrustStore.AttestationPayload(keyId, vetting, user.DisplayName, now, evidence)),
        };
        ReplaceEnrollment(repoRoot, attested);

        m_audit.Append(repoRoot, user.DisplayName, ACTION_KEY_VETTED, keyId,
            $"{user.DisplayName} vouched for {target.DisplayName}'s key {keyId} as {vetting}" + (evidence is null ? string.Empty : ", citing " + evidence));
        return attested;
    }

    /// <summary>
    /// Hands the trust root to another enrolled key; the hand-over is signed by the user as the outgoing root.
    /// </summary>
    public TrustRoot TransferRoot(string repoRoot, ICurrentUser user, string keyId, string? reason)
    {
        TrustStore trust = Load(repoRoot);
        if (user.KeyId is null || !trust.IsRoot(user.KeyId))
        {
            throw new InvalidOperationException("Only the project's trust root can hand the trust root on.");
        }
        KeyEnrollment target = trust.Find(keyId) ?? throw new InvalidOperationException($"Key {keyId} is not enrolled in this project.");
        // A session key is short-lived and cannot hold the root; a revoked key could not sign as one.
        if (target.IssuedByKeyId is not null || trust.Validity(keyId, DateTimeOffset.UtcNow) != EKeyValidity.Valid)
        {
            throw new InvalidOperationException($"Key {keyId} cannot hold the trust root: it is a session key or no longer valid.");
        }

        var root = new TrustRoot(target.KeyId, target.UserId, target.DisplayName, DateTimeOffset.UtcNow, Reason: reason, Previous: trust.Root);
        root = root with { Signature = user.SignPayload(TrustStore.RootPayload(root)) };
        WriteRoot(repoRoot, root);

        m_audit.Append(repoRoot, user.DisplayName, ACTION_ROOT_TRANSFERRED, keyId,
            $"{user.DisplayName} handed the trust root to {target.DisplayName} (key {keyId})" + (string.IsNullOrWhiteSpace(reason) ? string.Empty : ": " + reason));
        return root;
    }

    // ── CLMS links ──

    /// <summary>Records a CLMS link the user signed on their key in this project, enrolling the key first.</summary>
    public void LinkClms(string repoRoot, ICurrentUser user, ClmsIdentityLink link)
    {
        if (user.KeyId is null)
        {
            throw new InvalidOperationException("Linking a CLMS account needs an enrolled signing key (Help → Signing identity).");
        }
        EnsureEnrolled(repoRoot, user);
        KeyEnrollment enrolled = Load(repoRoot).Find(user.KeyId)
            ?? throw new InvalidOperationException($"Key {user.KeyId} could not be enrolled in this project.");
        ReplaceEnrollment(repoRoot, enrolled with { ClmsLink = link });

        m_audit.Append(repoRoot, user.DisplayName, ACTION_CLMS_LINKED, user.KeyId,
            $"{user.DisplayName} linked key {user.KeyId} to {link.Describe()}");
    }

    /// <summary>
    /// Withdraws the CLMS link on a key, signed by the user: the key's holder, or the trust root. The link stays on
    /// record; it explains what happened while it stood.
    /// </summary>
    public void UnlinkClms(string repoRoot, string keyId, ICurrentUser user, string? reason)
    {
        TrustStore trust = Load(repoRoot);
        KeyEnrollment target = trust.Find(keyId) ?? throw new InvalidOperationException($"Key {keyId} is not enrolled in this project.");
        if (target.ClmsLink is null)
        {
            throw new InvalidOperationException($"Key {keyId} carries no CLMS link in this project.");
        }
        if (user.KeyId is null || (user.KeyId != keyId && !trust.IsRoot(user.KeyId)))
        {
            throw new InvalidOperationException("Only the key's holder or the project's trust root can withdraw its CLMS link.");
        }

        ClmsIdentityLink withdrawn = target.ClmsLink with
        {
            WithdrawnUtc = DateTimeOffset.UtcNow,
            WithdrawnBy = user.DisplayName,
            WithdrawnByKeyId = user.KeyId,
            WithdrawnReason = reason,
        };
        withdrawn = withdrawn with { Withdrawal = user.SignPayload(ClmsLinkRules.WithdrawalPayload(keyId, withdrawn)) };
        ReplaceEnrollment(repoRoot, target with { ClmsLink = withdrawn });

        m_audit.Append(repoRoot, user.DisplayName, ACTION_CLMS_UNLINKED, keyId,
            $"{user.DisplayName} withdrew the CLMS link on key {keyId}" + (string.IsNullOrWhiteSpace(reason) ? string.Empty : ": " + reason));
    }

    // ── git ──

    /// <summary>
    /// Writes <see cref="AllowedSignersPath"/> from the enrolled keys, each valid from its enrolment until its
    /// revocation or expiry, so <c>git log --show-signature</c> verifies the same way a record does.
    /// </summary>
    public void WriteAllowedSigners(string repoRoot)
    {
        TrustStore trust = Load(repoRoot);
        List<string> lines = new List<string>();
        foreach (KeyEnrollment key in trust.Keys.OrderBy(k => k.EnrolledUtc))
        {
            DateTimeOffset? until = trust.Revocations.Where(r => r.KeyId == key.KeyId).Select(r => (DateTimeOffset?)r.RevokedUtc).Min() ?? key.ExpiresUtc;
            try
            {
                using ECDsa publicKey = EcdsaSignatures.ImportPublicKey(key.PublicKey);
                lines.Add(SshSignature.AllowedSignersLine(string.IsNullOrWhiteSpace(key.Email) ? key.UserId : key.Email, publicKey, key.EnrolledUtc, until));
            }
            catch (CryptographicException)
            {
                // A certificate key that is not P-256 has no ecdsa-sha2-nistp256 line; git cannot check it.
            }
        }
        Directory.CreateDirectory(TrustDir(repoRoot));
        File.WriteAllText(AllowedSignersPath(repoRoot), string.Join("\n", lines) + "\n");
    }

    // ── Files ──

    private static IEnumerable<UserKeyFile> ReadKeyFiles(string repoRoot)
    {
        var dir = KeysDir(repoRoot);
        if (!Directory.Exists(dir))
        {
            yield break;
        }
        foreach (var path in Directory.EnumerateFiles(dir, "*.json").OrderBy(p => p, StringComparer.Ordinal))
        {
            UserKeyFile? file = ReadUserKeyFile(path);
            if (file is not null)
            {
                yield return file;
            }
        }
    }

    private static UserKeyFile? ReadKeyFile(string repoRoot, string userId) => ReadUserKeyFile(KeyFilePath(repoRoot, userId));

    private static UserKeyFile? ReadUserKeyFile(string path)
    {
        try
        {
            return File.Exists(path) ? TrustStore.UserKeyFileFromJson(File.ReadAllText(path)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static void WriteKeyFile(string repoRoot, string userId, UserKeyFile file)
    {
        Directory.CreateDirectory(KeysDir(repoRoot));
        File.WriteAllText(KeyFilePath(repoRoot, userId), TrustStore.ToJson(file));
    }

    /// <summary>Writes <paramref name="enrollment"/> over the stored record with the same key id, in its holder's file.</summary>
    private static void ReplaceEnrollment(string repoRoot, KeyEnrollment enrollment)
    {
        UserKeyFile file = ReadKeyFile(repoRoot, enrollment.UserId)
            ?? throw new InvalidOperationException($"The records of {enrollment.DisplayName}'s keys cannot be read.");
        WriteKeyFile(repoRoot, enrollment.UserId, file with { Keys = file.Keys.Select(k => k.KeyId == enrollment.KeyId ? enrollment : k).ToList() });
    }

    private static IReadOnlyList<KeyRevocation> ReadRevocations(string repoRoot)
    {
        var path = RevocationsPath(repoRoot);
        try
        {
            return File.Exists(path) ? TrustStore.RevocationsFromJson(File.ReadAllText(path)) : Array.Empty<KeyRevocation>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<KeyRevocation>();
        }
    }

    private static TrustRoot? ReadRoot(string repoRoot)
    {
        var path = RootPath(repoRoot);
        try
        {
            return File.Exists(path) ? TrustStore.RootFromJson(File.ReadAllText(path)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static void WriteRoot(string repoRoot, TrustRoot root)
    {
        Directory.CreateDirectory(TrustDir(repoRoot));
        File.WriteAllText(RootPath(repoRoot), TrustStore.ToJson(root));
    }
}
