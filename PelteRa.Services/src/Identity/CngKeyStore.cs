using System.Runtime.Versioning;
using System.Security.Cryptography;
using PelteRa.Assessment.Core.Versioning;

namespace PelteRa.Services.Identity;

/// <summary>
/// The hardware tiers' key material, wherever the provider puts it. The same
/// code key-gens ECDSA P-256 on the Microsoft Platform Crypto Provider (TPM —
/// Tier 3) and the Microsoft Software Key Storage Provider (Tier 2); a key
/// created under a provider opens under that provider, so the tier is passed
/// in again here.
/// </summary>
[SupportedOSPlatform("windows")]
public static class CngKeyStore
{
    private const string NAME_PREFIX = "PelteRa-Signing-";
    private static readonly CngProvider PlatformProvider =
        new CngProvider("Microsoft Platform Crypto Provider");

    /// <summary>The TPM provider actually answers (some machines expose none).</summary>
    public static bool IsPlatformProviderAvailable()
    {
        try
        {
            // The result does not matter. Only whether the provider can be queried without
            // throwing decides availability.
            CngKey.Exists("PelteRa-Signing-probe", PlatformProvider);
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
        catch (PlatformNotSupportedException)
        {
            return false;
        }
    }

    /// <summary>Creates a non-exportable P-256 key; returns (keyName, PEM public).</summary>
    public static (string KeyName, string PublicKeyPem) Create(ESigningTier tier)
    {
        CngKeyCreationParameters parameters = new CngKeyCreationParameters
        {
            Provider = ProviderFor(tier),
            KeyUsage = CngKeyUsages.Signing,
            ExportPolicy = CngExportPolicies.None,
            KeyCreationOptions = CngKeyCreationOptions.None
        };

        // Only the PIN tier forces the provider's high-protection prompt, so each use of the key
        // asks for confirmation.
        if (tier == ESigningTier.TpmHello)
            parameters.UIPolicy = new CngUIPolicy(
                CngUIProtectionLevels.ForceHighProtection, "PelteRa signing identity", "Confirm this signature.");

        // A random GUID suffix keeps names unique per provider, so creating a key never collides
        // with an existing one.
        string keyName = NAME_PREFIX + Guid.NewGuid().ToString("N");
        using (CngKey key = CngKey.Create(CngAlgorithm.ECDsaP256, keyName, parameters))
        using (ECDsaCng ecdsa = new ECDsaCng(key))
        {
            // The public key is exported through the ECDsaCng wrapper; the private part stays
            // non-exportable inside the provider.
            return (keyName, EcdsaSignatures.ExportPublicKey(ecdsa));
        }
    }

    /// <summary>Opens the key for signing.</summary>
    public static ECDsa Open(string keyName, ESigningTier tier)
    {
        // The tier must match the one the key was created under, or the key is looked up in the
        // wrong provider.
        return new ECDsaCng(CngKey.Open(keyName, ProviderFor(tier)));
    }

    /// <summary>True when the provider still holds the key.</summary>
    public static bool Exists(string keyName, ESigningTier tier)
    {
        try
        {
            return CngKey.Exists(keyName, ProviderFor(tier));
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>Deletes the key from the provider.</summary>
    public static void Delete(string keyName, ESigningTier tier)
    {
        // A missing key makes deleting a no-op, so deletion can be repeated.
        if (!Exists(keyName, tier))
            return;

        using (CngKey key = CngKey.Open(keyName, ProviderFor(tier)))
            key.Delete();
    }

    private static CngProvider ProviderFor(ESigningTier tier)
    {
        // Tier 2 maps to the software provider and Tier 3 to the platform provider. Every other
        // tier has no CNG key and throws.
        return tier switch
        {
            ESigningTier.DpapiCng => CngProvider.MicrosoftSoftwareKeyStorageProvider,
            ESigningTier.TpmHello => PlatformProvider,
            _ => throw new ArgumentOutOfRangeException(nameof(tier), $"{tier} is not a CNG-backed tier.")
        };
    }
}
