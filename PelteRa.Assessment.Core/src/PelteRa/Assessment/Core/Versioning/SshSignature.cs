using System.Security.Cryptography;
using System.Text;

namespace PelteRa.Assessment.Core.Versioning;

/// <summary>
/// SSH signatures in the interoperable SSHSIG form — the format <c>git commit -S</c>
/// produces, which a release captain can check with
/// <c>git -c gpg.format=ssh -c gpg.ssh.allowedSignersFile=… verify-commit</c>.
/// </summary>
/// <remarks>
/// Implementing SSHSIG here rather than shelling out to <c>ssh-keygen</c> keeps
/// signing inside the codebase. The format: the message is hashed, wrapped in an
/// <c>SSHSIG</c> frame with a namespace so it cannot be replayed for another purpose,
/// and the result is base64-armored.
/// </remarks>
public static class SshSignature
{
    /// <summary>The key algorithm a captain uses.</summary>
    public const string KEY_TYPE = "ecdsa-sha2-nistp256";
    /// <summary>The curve a captain uses.</summary>
    public const string CURVE = "nistp256";
    /// <summary>The hash the signed data is reduced to first.</summary>
    public const string HASH_ALG = "sha512";
    /// <summary>The namespace separating git commit/tag signatures from other uses.</summary>
    public const string GIT_NAMESPACE = "git";

    private const string MAGIC = "SSHSIG";
    private const uint   VERSION = 1;

    private const string BEGIN = "-----BEGIN SSH SIGNATURE-----";
    private const string END = "-----END SSH SIGNATURE-----";

    /// <summary>
    /// Signs <paramref name="message"/> in the <c>git</c> namespace. The captain's
    /// private key stays in the caller's hands.
    /// </summary>
    public static string Sign(ECDsa key, byte[] message, string ns = GIT_NAMESPACE)
    {
        byte[] blob = PublicKeyBlob(key);
        byte[] signedData = SignedData(ns, message);

        // SSH's ECDSA signature blob is mpint r + mpint s, each length-prefixed mpint.
        byte[] raw = key.SignData(signedData, HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // P1363 output for P-256 is 64 bytes, so the first half (32 bytes) is r and the second
        // half is s.
        byte[] sig = Concat(
            Str(KEY_TYPE),
            Str(Concat(MpInt(raw, 0, raw.Length / 2), MpInt(raw, raw.Length / 2, raw.Length / 2))));

        byte[] body = Concat(
            Encoding.ASCII.GetBytes(MAGIC),
            U32(VERSION),
            Str(blob),
            Str(ns),
            Str(Array.Empty<byte>()),   // reserved
            Str(HASH_ALG),
            Str(sig));

        return Armor(body);
    }

    /// <summary>Reads an armored SSH signature. Null when the text is not one.</summary>
    public static Parsed? TryParse(string armored)
    {
        try
        {
            var r = new Reader(Dearmor(armored));
            // Six bytes is the length of the ASCII magic "SSHSIG". Unlike Str fields, the magic
            // has no length prefix.
            if (Encoding.ASCII.GetString(r.Take(6)) != MAGIC) return null;
            if (r.U32() != VERSION) return null;

            byte[] blob = r.Str();
            string ns = Encoding.UTF8.GetString(r.Str());
            r.Str();   // reserved
            string hashAlg = Encoding.ASCII.GetString(r.Str());
            var sig = new Reader(r.Str());
            if (Encoding.ASCII.GetString(sig.Str()) != KEY_TYPE) return null;

            var inner = new Reader(sig.Str());
            byte[] rBytes = inner.Str();
            byte[] sBytes = inner.Str();
            return new Parsed(blob, ns, hashAlg, rBytes, sBytes);
        }
        catch (Exception ex) when (ex is FormatException or EndOfStreamException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Verifies an armored SSH signature. The namespace is checked because a signature
    /// made for one purpose must not be accepted for another; the stated hash, because
    /// SSHSIG's verifier is defined in terms of it.
    /// </summary>
    public static bool Verify(ECDsa publicKey, byte[] message,
        string armored, string ns = GIT_NAMESPACE)
    {
        Parsed? sig = TryParse(armored);
        // Only sha512 and sha256 are accepted as declared hashes. Anything else fails here before
        // any key work is done.
        if (sig is null || sig.Namespace != ns
            || (sig.HashAlgorithm != HASH_ALG && sig.HashAlgorithm != "sha256"))
            return false;

        // The blob must name the key we expect; a signature by a different key does
        // not verify merely because it is well-formed.
        if (!Same(sig.PublicKeyBlob, PublicKeyBlob(publicKey))) return false;

        // The hash is rebuilt with the algorithm the signature declares, so a sha256 signature is
        // checked against a SHA-256 digest and a sha512 one against SHA-512.
        byte[] signedData = SignedData(ns, message, sig.HashAlgorithm);
        // The mpint form of r and s may carry a leading 0x00 and drop leading zeros, so both are
        // brought back to exactly 32 bytes each, giving the 64-byte r||s layout that IEEE P1363
        // expects for P-256.
        byte[] raw = Concat(Fixed(sig.R, 32), Fixed(sig.S, 32));

        try
        {
            return publicKey.VerifyData(signedData, raw, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException) { return false; }
    }

    /// <summary>The wire form of an <c>ecdsa-sha2-nistp256</c> public key.</summary>
    public static byte[] PublicKeyBlob(ECDsa key)
    {
        ECParameters p = key.ExportParameters(includePrivateParameters: false);

        // 0x04 marks an uncompressed point. Both coordinates are left-padded to 32 bytes, so the
        // point is always 1 + 32 + 32 = 65 bytes, which matches the length ImportPublicKeyBlob
        // demands.
        byte[] point = Concat(new byte[] { 0x04 }, Fixed(p.Q.X!, 32), Fixed(p.Q.Y!, 32));

        return Concat(Str(KEY_TYPE), Str(CURVE), Str(point));
    }

    /// <summary>A public-key line for an allowed-signers file.</summary>
    public static string PublicKeyLine(ECDsa key)
        => KEY_TYPE + " " + Convert.ToBase64String(PublicKeyBlob(key));

    /// <summary>
    /// An allowed-signers line as <c>ssh-keygen</c> reads it. The
    /// <c>namespaces="git"</c> option is what stops a release key's signature from
    /// being accepted as a signature over anything else.
    /// </summary>
    public static string AllowedSignersLine(string principal, ECDsa key)
        => $"{principal} namespaces=\"{GIT_NAMESPACE}\" {PublicKeyLine(key)}";

    /// <summary>
    /// An allowed-signers line that also carries the captain's validity window as
    /// <c>valid-after</c>/<c>valid-before</c> options.
    /// </summary>
    public static string AllowedSignersLine(
        string principal,
        ECDsa key,
        DateTimeOffset? validAfterUtc,
        DateTimeOffset? validBeforeUtc)
    {
        string namespaceOption = $"namespaces=\"{GIT_NAMESPACE}\"";
        if (validAfterUtc.HasValue)
            namespaceOption += $",valid-after=\"{validAfterUtc.Value.ToUniversalTime():yyyyMMddHHmmss}Z\"";
        if (validBeforeUtc.HasValue)
            namespaceOption += $",valid-before=\"{validBeforeUtc.Value.ToUniversalTime():yyyyMMddHHmmss}Z\"";

        // Both validity options are appended to the namespaces option with commas, so all three
        // form a single whitespace-free options field.
        return $"{principal} {namespaceOption} {PublicKeyLine(key)}";
    }

    /// <summary>Imports a key from an SSH wire-form blob.</summary>
    public static ECDsa ImportPublicKeyBlob(byte[] blob)
    {
        var r = new Reader(blob);
        if (Encoding.ASCII.GetString(r.Str()) != KEY_TYPE)
            throw new FormatException("Not an ecdsa-sha2-nistp256 key.");
        if (Encoding.ASCII.GetString(r.Str()) != CURVE)
            throw new FormatException("Not a nistp256 key.");

        byte[] point = r.Str();
        // Only the uncompressed 65-byte form is accepted. Compressed points or points of any other
        // length are rejected.
        if (point.Length != 65 || point[0] != 0x04)
            throw new FormatException("Not an uncompressed P-256 point.");

        return ECDsa.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = point[1..33], Y = point[33..65] },
        });
    }

    /// <summary>Imports a key from an <c>ecdsa-sha2-nistp256 &lt;base64&gt;</c> line.</summary>
    public static ECDsa ImportPublicKeyLine(string line)
    {
        // Only the first two fields are used. Anything after the base64, such as a trailing
        // comment, is allowed and ignored.
        string[] parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || parts[0] != KEY_TYPE)
            throw new FormatException("Not an ecdsa-sha2-nistp256 public key line.");
        return ImportPublicKeyBlob(Convert.FromBase64String(parts[1]));
    }

    // ---- The signed frame ------------------------------------------------------

    private static byte[] SignedData(string ns, byte[] message, string hashAlg = HASH_ALG)
    {
        // SSHSIG signs the *hash* of the message, not the message itself. The
        // verifier must know exactly what the hash was to reproduce the signed data.
        byte[] hash = hashAlg == "sha256" ? SHA256.HashData(message) : SHA512.HashData(message);
        // This frame is what the key actually signs. It repeats the magic, namespace, reserved
        // field and hash name but has no version field, and carries only the message hash, not the
        // message itself.
        return Concat(
            Encoding.ASCII.GetBytes(MAGIC), Str(ns), Str(Array.Empty<byte>()),
            Str(hashAlg), Str(hash));
    }

    // ---- Armor -----------------------------------------------------------------

    private static string Armor(byte[] body)
    {
        var sb = new StringBuilder();
        sb.Append(BEGIN).Append('\n');
        string b64 = Convert.ToBase64String(body);
        // The base64 is wrapped at 70 characters per line. Dearmor trims and joins lines, so the
        // width does not matter when reading back.
        for (int i = 0; i < b64.Length; i += 70)
            sb.Append(b64, i, Math.Min(70, b64.Length - i)).Append('\n');
        sb.Append(END).Append('\n');
        return sb.ToString();
    }

    private static byte[] Dearmor(string armored)
    {
        var sb = new StringBuilder();
        bool inside = false;
        foreach (string line in armored.Split('\n'))
        {
            string t = line.Trim();
            if (t == BEGIN) { inside = true; continue; }
            // Text before BEGIN is ignored and reading stops at END, so surrounding text in the
            // input does not reach the base64 decoder.
            if (t == END) break;
            if (inside) sb.Append(t);
        }
        // Input with no BEGIN line is rejected. Without that check, an empty body would decode to
        // zero bytes.
        if (!inside) throw new FormatException("Not an armored SSH signature.");
        return Convert.FromBase64String(sb.ToString());
    }

    // ---- Wire encoding ---------------------------------------------------------

    private static byte[] U32(uint v) => new[]
        { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

    private static byte[] Str(string s) => Str(Encoding.UTF8.GetBytes(s));

    private static byte[] Str(byte[] b) => Concat(U32((uint)b.Length), b);

    /// <summary>SSH mpint: the bytes as an unsigned integer, prefixed if the high bit is set.</summary>
    private static byte[] MpInt(byte[] source, int offset, int count)
    {
        int start = offset;
        int end = offset + count;
        while (start < end - 1 && source[start] == 0) start++;   // strip leading zeros

        // An mpint is signed, so a value whose top bit is set gets a 0x00 prefix to stay positive.
        // For example, a 32-byte r starting 0x80 is written as 33 bytes starting 00 80.
        bool pad = (source[start] & 0x80) != 0;
        byte[] body = new byte[(pad ? 1 : 0) + (end - start)];
        Array.Copy(source, start, body, pad ? 1 : 0, end - start);
        return Str(body);
    }

    /// <summary>Left-pads an unsigned integer to the curve's fixed width.</summary>
    private static byte[] Fixed(byte[] value, int width)
    {
        int start = 0;
        while (start < value.Length - 1 && value[start] == 0) start++;

        int length = value.Length - start;
        // For example, 33 significant bytes cannot fit the 32-byte P-256 width. Leading zeros are
        // stripped before this check, so a 33-byte value starting 0x00 still fits.
        if (length > width) throw new FormatException("Integer too large for the curve.");

        var result = new byte[width];
        Array.Copy(value, start, result, width - length, length);
        return result;
    }

    private static byte[] Concat(params byte[][] parts)
    {
        int total = 0;
        foreach (byte[] p in parts) total += p.Length;

        var result = new byte[total];
        int at = 0;
        foreach (byte[] p in parts)
        {
            Array.Copy(p, 0, result, at, p.Length);
            at += p.Length;
        }
        return result;
    }

    /// <summary>
    /// SequenceEqual also requires equal lengths, so a blob that is a prefix of the expected one
    /// does not match.
    /// </summary>
    private static bool Same(byte[] a, byte[] b) => a.AsSpan().SequenceEqual(b);

    /// <summary>A sequential reader over a wire-encoded buffer.</summary>
    private sealed class Reader
    {
        private readonly byte[] m_data;
        private int m_at;

        public Reader(byte[] data) => m_data = data;

        public byte[] Take(int n)
        {
            // Every read is bounds-checked, so a truncated or lying length prefix ends in
            // EndOfStreamException rather than reading past the buffer.
            if (m_at + n > m_data.Length) throw new EndOfStreamException();
            byte[] part = m_data[m_at..(m_at + n)];
            m_at += n;
            return part;
        }

        public uint U32()
        {
            byte[] b = Take(4);
            // The value is read big-endian, mirroring how U32 writes it.
            return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
        }

        /// <summary>
        /// The checked cast makes a declared length above int.MaxValue throw OverflowException
        /// instead of wrapping to a negative count.
        /// </summary>
        public byte[] Str() => Take(checked((int)U32()));
    }

    /// <summary>A parsed SSH signature with the fields a verifier needs.</summary>
    public sealed record Parsed(
        byte[] PublicKeyBlob,
        string Namespace,
        string HashAlgorithm,
        byte[] R,
        byte[] S);
}
