/*
 * Computes SHA-256 digests as lowercase two-digit-per-byte hex, 64 characters in all; the string
 * overload hashes the text's UTF-8 bytes.
 */
using System.Security.Cryptography;
using System.Text;

namespace PelteRa.Assessment.Core.Versioning;

public static class FileHash
{
    public static string Sha256(byte[] data)
    {
        var hash = SHA256.HashData(data);
        var sb = new StringBuilder(hash.Length * 2);
        foreach (var b in hash)
        {
            sb.Append(b.ToString("x2"));
        }
        return sb.ToString();
    }

    public static string Sha256(string text) => Sha256(Encoding.UTF8.GetBytes(text));
}
