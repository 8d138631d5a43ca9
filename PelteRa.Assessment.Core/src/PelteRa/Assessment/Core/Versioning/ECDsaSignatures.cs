using System.Security.Cryptography;
using System.Text;

namespace PelteRa.Assessment.Core.Versioning;

/// <summary>
/// ECDSA P-256 primitives for per-person E-signatures, with RSA support for
/// signing and verifying organisation keys.
/// </summary>
public static class EcdsaSignatures
{
    /// <summary>The curve every member key uses — fixed so all .safepack
    /// builds interoperate.</summary>
    public static ECCurve Curve => ECCurve.NamedCurves.nistP256;

    /// <summary>
    /// Uses the fixed P-256 curve.
    /// </summary>
    public static ECDsa CreateKey() => ECDsa.Create(Curve);

    public static string ExportPublicKey(ECDsa key) =>
        Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

    public static ECDsa ImportPublicKey(string publicKeyBase64)
    {
        // The curve comes from the imported key data, not from the fixed curve.
        var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
        return key;
    }

    /// <summary>First 32 hex chars of the key's SHA-256 — a stable key fingerprint.</summary>
    public static string KeyIdOf(string publicKeyBase64) =>
        FileHash.Sha256(Convert.FromBase64String(publicKeyBase64))[..32];

    public static string Sign(ECDsa privateKey, string payload) =>
        Convert.ToBase64String(privateKey.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256));

    public static bool Verify(ECDsa publicKey, string payload, string signatureBase64)
    {
        try
        {
            // Bad base64 or key errors return false instead of throwing.
            return publicKey.VerifyData(Encoding.UTF8.GetBytes(payload), Convert.FromBase64String(signatureBase64), HashAlgorithmName.SHA256);
        }
        catch (FormatException) { return false; }
        catch (CryptographicException) { return false; }
    }

    /// <summary>
    /// Signs with whichever key material the signer holds: an ECDSA key or an RSA key.
    /// </summary>
    public static string SignAny(AsymmetricAlgorithm key, string payload) => key switch
    {
        ECDsa ecdsa => Sign(ecdsa, payload),
        RSA rsa => Convert.ToBase64String(rsa.SignData(
            Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
        _ => throw new NotSupportedException(key.GetType().Name + " keys are not supported."),
    };

    /// <summary>
    /// Verifies against the signer's public key whichever algorithm it uses,
    /// detected from the key itself (ECDSA SubjectPublicKeyInfo vs RSA).
    /// </summary>
    public static bool VerifyAny(string publicKeyBase64, string payload, string signatureBase64)
    {
        byte[] key, signature;
        try
        {
            // Malformed base64 in either the key or the signature returns false instead of
            // throwing.
            key = Convert.FromBase64String(publicKeyBase64);
            signature = Convert.FromBase64String(signatureBase64);
        }
        catch (FormatException) { return false; }
        var bytes = Encoding.UTF8.GetBytes(payload);
        try
        {
            // The ECDSA import is tried first. If the bytes are not an EC key, the import throws
            // and the RSA path is tried next.
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(key, out _);
            return ec.VerifyData(bytes, signature, HashAlgorithmName.SHA256);
        }
        catch (CryptographicException) { }
        try
        {
            // The RSA path uses the same SHA-256 with PKCS#1 v1.5 padding as SignAny, so
            // signatures from either can be verified here.
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(key, out _);
            return rsa.VerifyData(
                bytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (CryptographicException) { return false; }
    }

    /// <returns>The canonical payload a sign-off signature is made over.</returns>
    public static string SignOffPayload(
        string method, string manifestSha256, string signerName, string intent, DateTimeOffset signedUtc, string keyId) =>
        string.Join('\n', "sign", method, manifestSha256, signerName, intent,
            signedUtc.ToUniversalTime().ToString("O"), keyId);
}
