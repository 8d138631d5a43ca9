using System.Security.Cryptography.X509Certificates;
using System.Text;
using PelteRa.Assessment.Core.Versioning;

namespace PelteRa.Assessment.Core.Tests;

public class SigningTests
{
    private static readonly DateTimeOffset When = new(2025, 3, 1, 10, 0, 0, TimeSpan.Zero);

    [Fact]
    public void KeyedSignatureVerifiesAndFailsForChangedPayloadOrRecord()
    {
        using var key = EcdsaSignatures.CreateKey();
        var signer = BaselineTests.Signer(key);

        var record = signer.Sign("hash-1", " Ann ", "approve", When.ToOffset(TimeSpan.FromHours(2)));

        Assert.True(signer.Verify("hash-1", record));
        Assert.False(signer.Verify("hash-2", record));
        Assert.False(signer.Verify("hash-1", record with { SignerName = "Bob" }));
        Assert.False(signer.Verify("hash-1", record with { Method = SigningTiers.DPAPI_CNG }));
    }

    [Fact]
    public void SshSignatureVerifiesOnlyItsMessageKeyAndNamespace()
    {
        using var key = EcdsaSignatures.CreateKey();
        using var other = EcdsaSignatures.CreateKey();
        var message = Encoding.UTF8.GetBytes("tree 1234\n\ncommit message\n");

        var armored = SshSignature.Sign(key, message);
        using var publicKey = SshSignature.ImportPublicKeyLine(SshSignature.PublicKeyLine(key));

        Assert.StartsWith("-----BEGIN SSH SIGNATURE-----", armored);
        Assert.True(SshSignature.Verify(publicKey, message, armored));
        Assert.False(SshSignature.Verify(publicKey, Encoding.UTF8.GetBytes("tree 1234\n\ncommit message!\n"), armored));
        Assert.False(SshSignature.Verify(other, message, armored));
        Assert.False(SshSignature.Verify(publicKey, message, armored, "file"));
    }

    // A pki-cert enrolment counts as third-party-vetted only through a chain whose leaf carries its own key.
    [Fact]
    public void TrustedChainOfAnotherKeyDoesNotVetAnEnrolment()
    {
        using var key = EcdsaSignatures.CreateKey();
        using var roots = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
        roots.Open(OpenFlags.ReadOnly);
        var trusted = roots.Certificates.Cast<X509Certificate2>().FirstOrDefault(c => PkiCertSignatures.IsMachineTrusted(c, new[] { c }));
        var publicKey = EcdsaSignatures.ExportPublicKey(key);
        var enrollment = new KeyEnrollment(EcdsaSignatures.KeyIdOf(publicKey), "ann", "Ann", "ann@example.com", SigningTiers.PKI_CERT,
            publicKey, When, "pc", string.Empty, "third-party-vetted",
            CertificateChain: trusted is null ? null : Convert.ToBase64String(trusted.Export(X509ContentType.Cert)));
        enrollment = enrollment with { Signature = EcdsaSignatures.SignAny(key, TrustStore.EnrollmentPayload(enrollment)) };

        var trust = new TrustStore(new[] { enrollment });

        Assert.Equal("self-enrolled", trust.EffectiveVetting(Assert.Single(trust.Keys)));
    }
}
