using System.Security.Cryptography;
using PelteRa.Assessment.Core.Versioning;

namespace PelteRa.Services.Git;

/// <summary>Signs commit content as an ssh-keygen -Y sign "git" block with the ECDsa key it is given.</summary>
public sealed class EcdsaCommitSigner : ICommitSigner
{
    private readonly ECDsa m_key;

    public EcdsaCommitSigner(ECDsa key)
    {
        m_key = key;
        // KeyId is derived from the public key, so it matches what Judge computes from the blob
        // embedded in the signature.
        KeyId = EcdsaSignatures.KeyIdOf(EcdsaSignatures.ExportPublicKey(key));
    }

    public string KeyId { get; }
    public string Sign(byte[] commitContent) => SshSignature.Sign(m_key, commitContent, "git");
}
