// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

using System.Security.Cryptography;

namespace Utilities.DotNet.Cryptography.XML;

/// <summary>
/// Describes the XML signature method ECDSA with SHA-256 (RFC 4051), which
/// <see cref="System.Security.Cryptography.Xml.SignedXml"/> does not know by itself. Signatures are
/// the concatenated r and s values, as XML signatures require.
/// </summary>
public sealed class ECDsaSha256SignatureDescription : SignatureDescription
{
    /// <summary>
    /// Identifier of the signature method in XML signatures.
    /// </summary>
    public const string SIGNATURE_METHOD_URI = "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256";

    public ECDsaSha256SignatureDescription()
    {
        KeyAlgorithm = typeof(ECDsa).AssemblyQualifiedName;
        DigestAlgorithm = typeof(SHA256).AssemblyQualifiedName;
        FormatterAlgorithm = typeof(Formatter).AssemblyQualifiedName;
        DeformatterAlgorithm = typeof(Deformatter).AssemblyQualifiedName;
    }

    /// <summary>
    /// Makes the signature method known to the cryptography configuration, so that XML signatures
    /// using it can be created and checked.
    /// </summary>
    public static void Register()
    {
        CryptoConfig.AddAlgorithm(typeof(ECDsaSha256SignatureDescription), SIGNATURE_METHOD_URI);
    }

    public override HashAlgorithm CreateDigest()
    {
        return SHA256.Create();
    }

    public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
    {
        Formatter formatter = new();
        formatter.SetKey(key);
        return formatter;
    }

    public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
    {
        Deformatter deformatter = new();
        deformatter.SetKey(key);
        return deformatter;
    }

    private sealed class Formatter : AsymmetricSignatureFormatter
    {
        public override void SetKey(AsymmetricAlgorithm key)
        {
            m_key = key as ECDsa ?? throw new CryptographicException("An ECDSA key is required");
        }

        public override void SetHashAlgorithm(string strName)
        {
        }

        public override byte[] CreateSignature(byte[] rgbHash)
        {
            return (m_key ?? throw new CryptographicException("No key set")).SignHash(rgbHash);
        }

        private ECDsa? m_key;
    }

    private sealed class Deformatter : AsymmetricSignatureDeformatter
    {
        public override void SetKey(AsymmetricAlgorithm key)
        {
            m_key = key as ECDsa ?? throw new CryptographicException("An ECDSA key is required");
        }

        public override void SetHashAlgorithm(string strName)
        {
        }

        public override bool VerifySignature(byte[] rgbHash, byte[] rgbSignature)
        {
            return (m_key ?? throw new CryptographicException("No key set")).VerifyHash(rgbHash, rgbSignature);
        }

        private ECDsa? m_key;
    }
}
