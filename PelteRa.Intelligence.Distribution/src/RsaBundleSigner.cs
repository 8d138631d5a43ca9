/*
 * Signs bundle bytes with RSA over SHA-256 using PKCS#1 v1.5 padding and verifies those detached
 * signatures, so the verifier needs the key that matches the signer's. The no-op pair returns an
 * empty signature and accepts every signature.
 */
using System.Security.Cryptography;

namespace PelteRa.Intelligence.Distribution;

/// <summary>Detached RSA/SHA-256 signature over the bundle bytes.</summary>
public sealed class RsaBundleSigner : IBundleSigner
{
    private readonly RSA m_rsa;
    public RsaBundleSigner(RSA rsa) { m_rsa = rsa; }
    public byte[] Sign(byte[] data) =>
        m_rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
}

public sealed class RsaBundleVerifier : IBundleVerifier
{
    private readonly RSA m_rsa;
    public RsaBundleVerifier(RSA rsa) { m_rsa = rsa; }
    public bool Verify(byte[] data, byte[] signature)
    {
        // A CryptographicException raised during verification is returned as false instead of
        // being thrown.
        try { return m_rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1); }
        catch (CryptographicException) { return false; }
    }
}

/// <summary>Offline default: empty signature in, always-valid out.</summary>
public sealed class NullBundleSigning : IBundleSigner, IBundleVerifier
{
    public byte[] Sign(byte[] data) => System.Array.Empty<byte>();
    public bool Verify(byte[] data, byte[] signature) => true;
}
