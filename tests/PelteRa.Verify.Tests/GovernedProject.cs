/*
 * Builds the signers and the governed repository that the peltera-verify tests run against.
 * KeyUser keeps its P-256 key only as PKCS#8 bytes and opens a new ECDsa each time one is asked
 * for. GovernedProject's constructor saves a policy with the owner as sole grantee, then creates
 * and signs a baseline of the document, then commits the result signed with the owner's key. Each
 * step goes through the same services the app uses. Run calls the tool's entry point directly and
 * returns its exit code and captured output.
 */
using System.Security.Cryptography;
using LibGit2Sharp;
using PelteRa.Assessment.Core.Governance;
using PelteRa.Assessment.Core.Versioning;
using PelteRa.Services.Git;
using PelteRa.Services.Governance;
using PelteRa.Services.Identity;

namespace PelteRa.Verify.Tests;

/// <summary>A signer holding an in-memory P-256 key, enrolled at the passphrase tier.</summary>
public sealed class KeyUser : ICurrentUser
{
    /// <summary>
    /// Keeping bytes rather than a live key means each OpenPrivateKey returns a separate key that
    /// the caller owns and disposes.
    /// </summary>
    private readonly byte[] m_pkcs8;

    public KeyUser(string name)
    {
        // This key is disposed when the constructor ends; only the exported bytes, the public key
        // and the enrolment signed below survive.
        using var key = EcdsaSignatures.CreateKey();
        m_pkcs8 = key.ExportPkcs8PrivateKey();
        var publicKey = EcdsaSignatures.ExportPublicKey(key);
        DisplayName = name;
        UserId = name.ToLowerInvariant();
        KeyId = EcdsaSignatures.KeyIdOf(publicKey);
        var e = new KeyEnrollment(KeyId, UserId, name, UserId + "@example.org", Method, publicKey,
            DateTimeOffset.UtcNow.AddMinutes(-5), "test", string.Empty);
        // The enrolment is signed over its own payload while Signature is still empty, and `with`
        // then copies the record with the signature filled in.
        Enrollment = e with { Signature = EcdsaSignatures.Sign(key, TrustStore.EnrollmentPayload(e)) };
    }

    public string UserId { get; }
    public string DisplayName { get; }
    public string Email => UserId + "@example.org";
    public string Method => SigningTiers.LOCAL_PASSPHRASE;
    public ESigningTier Tier => ESigningTier.LocalPassphrase;
    public bool IsEnrolled => true;
    public string KeyId { get; }
    public KeyEnrollment Enrollment { get; }
    public ISigningService CreateSigner(string? vetting) => new KeyedSigningService(Method, KeyId, vetting!, OpenPrivateKey);

    public ECDsa OpenPrivateKey()
    {
        // A new instance on every call, so disposing one, as Commit does, leaves later calls
        // unaffected.
        var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(m_pkcs8, out _);
        return key;
    }

    /// <summary>
    /// Takes the local time on each access, so every commit gets its own timestamp.
    /// </summary>
    public Signature GitSignature => new(DisplayName, Email, DateTimeOffset.Now);
}

/// <summary>
/// A git repository holding one governed project, made through the services the app uses: a signed policy requiring
/// signed commits, the owner's key as trust root, a sealed baseline of the project's document, one signed commit.
/// </summary>
public sealed class GovernedProject : IDisposable
{
    public GovernedProject()
    {
        Root = Directory.CreateTempSubdirectory("peltera-verify-").FullName;
        Repository.Init(Root);
        Directory.CreateDirectory(Path.Combine(Root, "P"));
        File.WriteAllText(Path.Combine(Root, "P", "P.ssproject"), "<Project />");
        File.WriteAllText(DocumentPath, "<Document>hazard log</Document>");

        var audit = new ProjectAuditService();
        var trust = new ProjectTrustService(audit);
        var grant = new PolicyGrant(Owner.UserId, Owner.DisplayName, new[] { "Owner" }, Array.Empty<string>());
        // RequireSignedCommits is set to ALL, which is what makes the commit at the end of this
        // constructor carry a signature.
        var policy = ProjectPolicy.Defaults() with { Grants = new[] { grant }, RequireSignedCommits = ProjectPolicy.SIGNED_COMMITS_ALL };
        new ProjectPolicyService(audit, trust).Save(Root, policy, Owner);

        var versioning = new ProjectVersioningService(trust.SigningFor(Root, Owner));
        var baseline = versioning.CreateBaseline(Root, "B1", "project", new[] { "P/doc.strdoc" }, Owner.DisplayName, tag: false);
        versioning.SignBaseline(Root, baseline.Id, "Approver", Owner.DisplayName, "approve");
        // Runs last so the single commit contains the document, the policy and the baseline
        // records written above.
        Commit("Governed project", Owner);
    }

    /// <summary>
    /// Property initializers run before the constructor body, so Owner already exists when the
    /// constructor uses it.
    /// </summary>
    public KeyUser Owner { get; } = new("Olivia");
    public string Root { get; }
    public string DocumentPath => Path.Combine(Root, "P", "doc.strdoc");

    /// <summary>Stages everything and commits, signed with <paramref name="signer"/>'s key (unsigned when null).</summary>
    public Commit Commit(string message, KeyUser? signer)
    {
        using var repo = new Repository(Root);
        Commands.Stage(repo, "*");
        // An unsigned commit is still authored as the owner.
        var who = (signer ?? Owner).GitSignature;
        if (signer == null)
            return repo.Commit(message, who, who);
        // The opened key lives only as long as this one signed commit.
        using var key = signer.OpenPrivateKey();
        return SignedCommits.Commit(repo, message, who, who, new EcdsaCommitSigner(key));
    }

    /// <summary>Runs peltera-verify's entry on <paramref name="args"/>, with <paramref name="stdin"/> as its input.</summary>
    public static (int Exit, string Output) Run(string[] args, string? stdin = null)
    {
        var output = new StringWriter();
        // A null stdin becomes a null reader rather than empty input.
        var exit = Program.Run(args, output, stdin == null ? null : new StringReader(stdin));
        return (exit, output.ToString());
    }

    public void Dispose()
    {
        // git marks its object files read-only.
        foreach (var file in Directory.EnumerateFiles(Root, "*", SearchOption.AllDirectories))
            File.SetAttributes(file, FileAttributes.Normal);
        Directory.Delete(Root, recursive: true);
    }
}
