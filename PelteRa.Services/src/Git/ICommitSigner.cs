namespace PelteRa.Services.Git;

/// <summary>
/// Signs commit payloads. Implementations may use a dedicated signing key (recommended)
/// or a personal PGP key.
/// </summary>
public interface ICommitSigner
{
    /// <summary>
    /// Gets the identifier of the signing key (for example fingerprint or key id).
    /// </summary>
    string KeyId { get; }

    /// <summary>
    /// Produces an ASCII-armored detached signature over canonical commit content.
    /// </summary>
    string Sign(byte[] commitContent);
}
