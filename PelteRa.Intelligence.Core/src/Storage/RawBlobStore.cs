using System.Security.Cryptography;

namespace PelteRa.Intelligence.Core.Storage;

/// <summary>
/// Content-addressed raw evidence storage.
/// Fetched content is written unchanged and preserved independently of transforms
/// (see docs/intelligence/07-bootstrap.md); the canonical store references blobs by
/// hash rather than duplicating payloads.
/// </summary>
public sealed class RawBlobStore
{
    private readonly string m_rawRoot;

    public RawBlobStore(IntelligencePaths paths)
    {
        m_rawRoot = paths.RawRoot;
        Directory.CreateDirectory(m_rawRoot);
    }

    /// <summary>
    /// Lowercase hex SHA-256, always 64 characters; the first two form the shard folder, so
    /// "ab12..." lands under raw/&lt;source&gt;/ab/.
    /// </summary>
    public static string HashOf(byte[] content)
        => Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();

    /// <summary>Store content for a source. Returns the content hash.</summary>
    public string Put(string sourceId, byte[] content)
    {
        if (content == null) throw new ArgumentNullException(nameof(content));
        var hash = HashOf(content);
        var path = PathFor(sourceId, hash);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // An existing file under a content hash already holds identical bytes, so a repeat Put
        // writes nothing and returns the same hash.
        if (!File.Exists(path))
        {
            // Write to a unique temp file then move into place so a half-written
            // blob is never visible under its content-addressed name (crash and
            // power-loss safety for the offline store).
            var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllBytes(temp, content);
            try
            {
                File.Move(temp, path);
            }
            catch (IOException) when (File.Exists(path))
            {
                // Another writer stored the identical content concurrently: harmless.
                File.Delete(temp);
            }
        }
        return hash;
    }

    public bool Exists(string sourceId, string hash) => File.Exists(PathFor(sourceId, hash));

    public byte[] Get(string sourceId, string hash) => File.ReadAllBytes(PathFor(sourceId, hash));

    /// <summary>Path relative to the intelligence root, suitable for the blob registry.</summary>
    public string RelativePath(string sourceId, string hash)
        => Path.Combine("raw", Sanitize(sourceId), hash[..2], hash + ".blob");

    private string PathFor(string sourceId, string hash)
    {
        // Shorter hashes cannot be sharded by their first two characters.
        if (hash == null || hash.Length < 2) throw new ArgumentException("Invalid hash.", nameof(hash));
        return Path.Combine(m_rawRoot, Sanitize(sourceId), hash[..2], hash + ".blob");
    }

    private static string Sanitize(string sourceId)
    {
        // Different source ids can sanitise to the same folder, e.g. "a/b" and "a:b" both become
        // "a_b" where those characters are invalid.
        foreach (var c in Path.GetInvalidFileNameChars()) sourceId = sourceId.Replace(c, '_');
        return string.IsNullOrWhiteSpace(sourceId) ? "_" : sourceId;
    }
}
