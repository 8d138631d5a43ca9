/*
 * Stores a Tier 1 ECDSA key as a JSON file. Create generates a key, encrypts its PKCS#8 bytes with
 * AES-GCM under a key derived from the passphrase with PBKDF2-SHA256, and writes the salt, nonce,
 * tag and ciphertext in Base64 next to the PEM public key, naming the file after the key id. Open
 * reverses these steps using the iteration count stored in the file. The PEM text is bound in as
 * associated data, so changing it in the file makes decryption fail. Plaintext key bytes are
 * zeroed once they have been used.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelteRa.Assessment.Core.Versioning;

namespace PelteRa.Services.Identity;

/// <summary>
/// Tier 1 signing material: an ECDSA P-256 key whose PKCS#8 body is sealed
/// with PBKDF2-derived AES-GCM under a per-key passphrase, stored as one
/// readable JSON file.
/// </summary>
public static class LocalPassphraseKeyStore
{
    /// <summary>
    /// Each new file records this count and Open reads it back, so changing it affects only files
    /// created afterwards.
    /// </summary>
    private const int ITERATIONS = 600000;
    /// <summary>
    /// 32 derived bytes select AES-256.
    /// </summary>
    private const int KEY_BYTES = 32;
    private const int NONCE_BYTES = 12;
    private const int TAG_BYTES = 16;

    /// <summary>The per-user folder: %AppData%\PelteRa\signing.</summary>
    public static string Directory { get; } =
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PelteRa", "signing");

    /// <summary>Generates and seals a key; returns (key-file path, PEM public key).</summary>
    public static (string KeyFilePath, string PublicKeyPem) Create(string passphrase, string? directory = null)
    {
        if (string.IsNullOrEmpty(passphrase))
            throw new ArgumentException("A passphrase is required.", nameof(passphrase));

        using ECDsa key = EcdsaSignatures.CreateKey();
        string publicKey = EcdsaSignatures.ExportPublicKey(key);
        byte[] pkcs8 = key.ExportPkcs8PrivateKey();

        // The salt takes its length from TAG_BYTES, so it is 16 random bytes.
        byte[] salt = RandomNumberGenerator.GetBytes(TAG_BYTES);
        byte[] nonce = RandomNumberGenerator.GetBytes(NONCE_BYTES);
        byte[] tag = new byte[TAG_BYTES];
        byte[] cipherText = new byte[pkcs8.Length];

        // GCM adds no padding, so the ciphertext is exactly as long as the PKCS#8 bytes and the
        // 16-byte tag is kept apart from it.
        using (AesGcm aes = new AesGcm(Derive(passphrase, salt, ITERATIONS), TAG_BYTES))
            aes.Encrypt(nonce, pkcs8, cipherText, tag, Encoding.UTF8.GetBytes(publicKey));

        CryptographicOperations.ZeroMemory(pkcs8);

        KeyFile file = new KeyFile
        {
            Salt = Convert.ToBase64String(salt),
            Nonce = Convert.ToBase64String(nonce),
            Tag = Convert.ToBase64String(tag),
            CipherText = Convert.ToBase64String(cipherText),
            PublicKey = publicKey
        };

        string folder = directory ?? Directory;
        System.IO.Directory.CreateDirectory(folder);
        // The file is named "<key id>.key.json" after the public key, under the given folder or
        // the per-user default folder.
        string path = System.IO.Path.Combine(folder, EcdsaSignatures.KeyIdOf(publicKey) + ".key.json");
        File.WriteAllText(path, JsonSerializer.Serialize(file, new JsonSerializerOptions { WriteIndented = true }));

        return (path, publicKey);
    }

    /// <summary>Unseals the key file and opens it; CryptographicException on a wrong passphrase.</summary>
    public static ECDsa Open(string keyFilePath, string passphrase)
    {
        // The default serializer options match the PascalCase names that Create writes; a file
        // containing JSON null is reported as unreadable.
        KeyFile file = JsonSerializer.Deserialize<KeyFile>(File.ReadAllText(keyFilePath)) ??
            throw new CryptographicException("The key file is not readable.");

        byte[] cipherText = Convert.FromBase64String(file.CipherText);
        byte[] plain = new byte[cipherText.Length];

        // A wrong passphrase derives a different key, so the tag check in Decrypt fails with a
        // CryptographicException, and so does any edit to the ciphertext, nonce, tag or public
        // key.
        using (AesGcm aes = new AesGcm(Derive(passphrase, Convert.FromBase64String(file.Salt), file.Iterations), TAG_BYTES))
            aes.Decrypt(Convert.FromBase64String(file.Nonce), cipherText, Convert.FromBase64String(file.Tag),
                plain, Encoding.UTF8.GetBytes(file.PublicKey));

        ECDsa ecdsa = ECDsa.Create();

        try
        {
            ecdsa.ImportPkcs8PrivateKey(plain, out _);
        }
        finally
        {
            // The decrypted key bytes are zeroed even when the import throws.
            CryptographicOperations.ZeroMemory(plain);
        }

        return ecdsa;
    }

    /// <summary>The public key belonging to a key file.</summary>
    public static string PublicKeyOf(string keyFilePath)
    {
        // A file that deserialises to null yields an empty string instead of a key.
        return JsonSerializer.Deserialize<KeyFile>(File.ReadAllText(keyFilePath))?.PublicKey ?? string.Empty;
    }

    /// <summary>Deletes the key file.</summary>
    public static void Delete(string keyFilePath)
    {
        // Deleting a key file that is already gone is not an error.
        if (File.Exists(keyFilePath))
            File.Delete(keyFilePath);
    }

    /// <summary>
    /// Create uses the current iteration count and Open passes the count stored in the file; both
    /// produce 32 bytes with SHA-256.
    /// </summary>
    private static byte[] Derive(string passphrase, byte[] salt, int iterations = ITERATIONS)
    {
        return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(passphrase), salt, iterations,
            HashAlgorithmName.SHA256, KEY_BYTES);
    }

    private sealed class KeyFile
    {
        public string Kdf { get; set; } = "PBKDF2-SHA256";
        public int Iterations { get; set; } = ITERATIONS;
        public string Salt { get; set; } = string.Empty;
        public string Nonce { get; set; } = string.Empty;
        public string Tag { get; set; } = string.Empty;
        public string CipherText { get; set; } = string.Empty;
        public string PublicKey { get; set; } = string.Empty;
    }
}
