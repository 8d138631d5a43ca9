using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using PelteRa.Assessment.Core.Versioning;
using PelteRa.Services.Identity;

namespace PelteRa.Services.Tests;

/// <summary>
/// The signing identity lives in the user's application-data folder (SigningIdentity.FilePath, LocalPassphraseKeyStore):
/// the tests' process reads it from a scratch folder of its own, set before any test touches it.
/// </summary>
internal static class ScratchAppData
{
    [ModuleInitializer]
    internal static void Redirect() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("peltera-appdata-").FullName);
}

/// <summary>Tests that enrol this machine's one signing identity run one at a time.</summary>
[CollectionDefinition(NAME)]
public sealed class MachineIdentity
{
    public const string NAME = "machine identity";
    public const string PASSPHRASE = "correct horse";

    /// <summary>Enrols a passphrase identity as the program does and returns the user the program loads.</summary>
    public static ICurrentUser Enrol(string name)
    {
        SigningIdentityManager.Enroll(ESigningTier.LocalPassphrase, name, name.ToLowerInvariant() + "@example.org", PASSPHRASE);
        CurrentUser.PassphrasePrompt = _ => PASSPHRASE;
        return CurrentUser.Load();
    }
}

/// <summary>
/// A second person, at another machine: a key sealed in the local passphrase store under a folder of its own, with
/// the self-signed enrolment the program writes (CurrentUser reads only this machine's one identity).
/// </summary>
public sealed class OtherUser : ICurrentUser
{
    private readonly string m_keyFile;

    public OtherUser(string name, string folder)
    {
        (m_keyFile, string publicKey) = LocalPassphraseKeyStore.Create(MachineIdentity.PASSPHRASE, folder);
        DisplayName = name;
        UserId = name.ToLowerInvariant();
        KeyId = EcdsaSignatures.KeyIdOf(publicKey);
        var e = new KeyEnrollment(KeyId, UserId, name, Email, Method, publicKey, DateTimeOffset.UtcNow.AddMinutes(-5), "test", string.Empty);
        Enrollment = e with { Signature = ((ICurrentUser)this).SignPayload(TrustStore.EnrollmentPayload(e)) };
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
    public ECDsa OpenPrivateKey() => LocalPassphraseKeyStore.Open(m_keyFile, MachineIdentity.PASSPHRASE);
}

[Collection(MachineIdentity.NAME)]
public sealed class IdentityTests
{
    /// <summary>Enrol a passphrase identity, open its key with the passphrase, lock the session, remove it.</summary>
    [Fact]
    public void PassphraseIdentity_EnrolUnlockLockRemove()
    {
        ICurrentUser user = MachineIdentity.Enrol("Lena");
        SigningIdentity identity = SigningIdentity.Load()!;
        Assert.True(user.IsEnrolled);
        Assert.Equal(ESigningTier.LocalPassphrase, user.Tier);
        Assert.True(File.Exists(identity.KeyReference));

        // The key opens with the passphrase and signs as the enrolled public key; a wrong one or a dismissed prompt does not.
        string signature = user.SignPayload("payload");
        using (ECDsa publicKey = EcdsaSignatures.ImportPublicKey(identity.PublicKey))
            Assert.True(EcdsaSignatures.Verify(publicKey, "payload", signature));
        CurrentUser.PassphrasePrompt = _ => "wrong";
        Assert.Throws<CryptographicException>(() => user.OpenPrivateKey());
        CurrentUser.PassphrasePrompt = _ => null;
        Assert.Throws<SigningCancelledException>(() => user.OpenPrivateKey());

        // A session key is DPAPI-protected: off Windows unlocking refuses, after the duration rule.
        Assert.True(SessionKeys.CanUnlock(user.Tier));
        Assert.Throws<ArgumentOutOfRangeException>(() => SessionKeys.Unlock(user, TimeSpan.FromHours(25), "test"));
        if (!OperatingSystem.IsWindows())
            Assert.Throws<PlatformNotSupportedException>(() => SessionKeys.Unlock(user, TimeSpan.FromHours(1), "test"));
        SessionKeys.Lock();
        Assert.Null(SessionKeys.Current());
        Assert.Null(SessionIdentity.For(user));

        SigningIdentityManager.Remove();
        Assert.False(File.Exists(identity.KeyReference));
        Assert.Null(SigningIdentity.Load());
        Assert.False(CurrentUser.Load().IsEnrolled);
    }
}
