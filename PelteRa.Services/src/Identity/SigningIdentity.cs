using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelteRa.Assessment.Core.Versioning;
using PelteRa.Services.Git;

namespace PelteRa.Services.Identity
{
	/// <summary>
	/// The user's enrolled signing identity, stored on this machine: the public key, a
	/// reference to where its private key lives, and the self-signed enrollment record.
	/// </summary>
	public sealed class SigningIdentity
	{
		/// <summary>The enrollment method (see SigningTiers); "claimed" when none.</summary>
		public string Method { get; set; } = "claimed";

		/// <summary>The tier this method signs at.</summary>
		[JsonIgnore]
		public ESigningTier Tier => SigningTiers.TierOf(Method).GetValueOrDefault();

		/// <summary>Key id derived from the public key.</summary>
		public string KeyId { get; set; } = string.Empty;
		/// <summary>Committer-safe slug of the email or display name.</summary>
		public string UserId { get; set; } = string.Empty;
		public string DisplayName { get; set; } = string.Empty;
		public string Email { get; set; } = string.Empty;
		public string DeviceLabel { get; set; } = string.Empty;
		public string PublicKey { get; set; } = string.Empty;
		/// <summary>Certificate thumbprint or key container reference, matching Method.</summary>
		public string KeyReference { get; set; } = string.Empty;
		public DateTimeOffset EnrolledUtc { get; set; }
		/// <summary>The certificate chain a pki-cert identity signs with.</summary>
		public string? CertificateChain { get; set; }
		/// <summary>The CLMS identity link, when one exists.</summary>
		public ClmsIdentityLink? ClmsLink { get; set; }
		public string EnrollmentSignature { get; set; } = string.Empty;
		public string Vetting { get; set; } = "self-enrolled";

		/// <summary>
		/// A null Vetting, as from a JSON file with an explicit null, is read as self-enrolled.
		/// </summary>
		public KeyEnrollment ToEnrollment() => new(KeyId, UserId, DisplayName, Email, Method, PublicKey,
			EnrolledUtc, DeviceLabel, EnrollmentSignature, Vetting ?? "self-enrolled", CertificateChain: CertificateChain,
			ClmsLink: ClmsLink);

		public static string FilePath { get; } = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelteRa", "SigningIdentity.json");

		/// <summary>The enrolled identity, or null when the user has none — or its file is
		/// malformed (local state: fall back to the git identity, surface through Help → Signing
		/// identity rather than throw).</summary>
		public static SigningIdentity? Load()
		{
			try
			{
				if (!File.Exists(FilePath))
					return null;
				var identity = JsonSerializer.Deserialize<SigningIdentity>(File.ReadAllText(FilePath));
				// A file without a key id or public key, or with a method that is not keyed, reads
				// as no identity.
				return identity is { KeyId.Length: > 0, PublicKey.Length: > 0 } && SigningTiers.IsKeyed(identity.Method) ? identity : null;
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
			{
				return null;
			}
		}

		public void Save()
		{
			// The PelteRa folder may not exist on first enrollment.
			Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
			File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
		}

		/// <summary>Forgets this machine's identity file.</summary>
		public static void Delete()
		{
			if (File.Exists(FilePath))
				File.Delete(FilePath);
		}

		/// <summary>
		/// A committer-safe slug from a display name or email: lowercase ASCII letters, digits,
		/// `.`, `_`, with `-` between runs of other characters, `user` when nothing survives.
		/// </summary>
		public static string SlugOf(string nameOrEmail)
		{
			var slug = new StringBuilder();
			var gap = false;
			// Trimming first keeps leading and trailing spaces from becoming dashes, for example "
			// Ann Lee " gives "ann-lee".
			foreach (var ch in nameOrEmail.Trim().ToLowerInvariant())
			{
				if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '.' || ch == '_')
				{
					slug.Append(ch);
					gap = false;
				}
				else if (!gap && slug.Length > 0)
				{
					slug.Append('-');
					gap = true;
				}
			}
			// Trailing dashes are dropped, so "ann!" gives "ann"; input with no kept characters,
			// such as "!!!", gives "user".
			var result = slug.ToString().TrimEnd('-');
			return result.Length == 0 ? "user" : result;
		}
	}

	/// <summary>
	/// Manages the local signing identity: enrollment at a tier or from a certificate, and removal
	/// together with its key material.
	/// </summary>
	public static class SigningIdentityManager
	{
		/// <summary>True when `tier` can enroll on this machine: local always; PIV card needs
		/// Windows and a platform smart-card provider; gateway and Active Directory need Windows.</summary>
		public static bool IsAvailable(ESigningTier tier) => tier switch
		{
			ESigningTier.LocalPassphrase => true,
			ESigningTier.DpapiCng => OperatingSystem.IsWindows(),
			ESigningTier.TpmHello => OperatingSystem.IsWindows() && CngKeyStore.IsPlatformProviderAvailable(),
			ESigningTier.PkiCert => OperatingSystem.IsWindows(),
			_ => false
		};

		/// <summary>
		/// Enrolls a certificate already in the Windows certificate store: the private key stays
		/// where it is, the identity records the thumbprint, and signing later resolves the
		/// certificate back from the store by thumbprint (CertificateStoreKeys.Open).
		/// </summary>
		public static SigningIdentity EnrollCertificate(string thumbprint, string displayName, string email)
		{
			if (!OperatingSystem.IsWindows())
				throw new PlatformNotSupportedException("The certificate store needs Windows.");
			// The certificate is opened before Remove, so a bad thumbprint throws while the
			// earlier identity is still in place.
			using var certificate = CertificateStoreKeys.Open(thumbprint);
			var identity = BuildCertificateIdentity(certificate, displayName, email);
			Remove();
			identity.Save();
			return identity;
		}

		/// <summary>
		/// The identity for an open certificate: key from the certificate, name and email from
		/// the arguments or the certificate, enrollment signature by the certificate's key.
		/// </summary>
		public static SigningIdentity BuildCertificateIdentity(X509Certificate2 certificate, string displayName, string email)
		{
			if (!certificate.HasPrivateKey)
				throw new CryptographicException("The certificate has no private key.");
			const string method = "pki-cert";
			// A blank display name falls back to the certificate's simple name.
			var name = string.IsNullOrWhiteSpace(displayName)
				? certificate.GetNameInfo(X509NameType.SimpleName, false)
				: displayName.Trim();
			var mail = !string.IsNullOrWhiteSpace(email)
				? email.Trim()
				: certificate.GetNameInfo(X509NameType.EmailName, false) ?? string.Empty;
			var publicKey = PkiCertSignatures.PublicKeyOf(certificate);
			var chain = PkiCertSignatures.ExportChain(certificate);
			// UserId prefers the email; with no email from the argument or certificate the name is
			// slugged instead.
			var identity = new SigningIdentity
			{
				Method = method,
				KeyId = EcdsaSignatures.KeyIdOf(publicKey),
				UserId = SigningIdentity.SlugOf(string.IsNullOrWhiteSpace(mail) ? name : mail),
				DisplayName = name,
				Email = mail,
				DeviceLabel = Environment.MachineName,
				PublicKey = publicKey,
				KeyReference = certificate.Thumbprint,
				EnrolledUtc = DateTimeOffset.UtcNow,
				CertificateChain = chain,
				Vetting = PkiCertSignatures.IsMachineTrusted(certificate, PkiCertSignatures.ImportChain(chain))
					? "third-party-vetted" : "self-enrolled"
			};
			using var key = CertificateStoreKeys.OpenPrivateKey(certificate);
			// The enrollment signature is over the finished record, so every field must be set
			// before this line.
			identity.EnrollmentSignature = EcdsaSignatures.SignAny(key, TrustStore.EnrollmentPayload(identity.ToEnrollment()));
			return identity;
		}

		/// <summary>
		/// Enrolls a new signing identity at the chosen tier, generating the key (the local
		/// passphrase store for local, a CNG container otherwise) and its self-signed
		/// enrollment record, which proves the identity holds that key.
		/// </summary>
		public static SigningIdentity Enroll(ESigningTier tier, string displayName, string email, string? passphrase)
		{
			if (string.IsNullOrWhiteSpace(displayName))
				throw new ArgumentException("A display name is required.", nameof(displayName));
			if (!IsAvailable(tier))
				throw new InvalidOperationException(SigningTiers.Label(tier) + " is not available on this computer.");

			// Remove runs before the new key is created, so a failure afterwards leaves this
			// machine with no identity.
			Remove(); // enrolling replaces any earlier identity on this machine
			string keyReference, publicKey;
			if (tier == ESigningTier.LocalPassphrase)
			{
				(keyReference, publicKey) = LocalPassphraseKeyStore.Create(passphrase ?? string.Empty);
			}
			else
			{
				(keyReference, publicKey) = CngKeyStore.Create(tier);
			}
			var identity = new SigningIdentity
			{
				Method = SigningTiers.MethodOf(tier),
				KeyId = EcdsaSignatures.KeyIdOf(publicKey),
				UserId = SigningIdentity.SlugOf(string.IsNullOrWhiteSpace(email) ? displayName : email),
				DisplayName = displayName.Trim(),
				Email = email?.Trim() ?? string.Empty,
				DeviceLabel = Environment.MachineName,
				PublicKey = publicKey,
				KeyReference = keyReference,
				EnrolledUtc = DateTimeOffset.UtcNow
			};
			// Self-sign with the freshly created key.
			using var key = tier == ESigningTier.LocalPassphrase
				? LocalPassphraseKeyStore.Open(keyReference, passphrase ?? string.Empty)
				: CngKeyStore.Open(keyReference, tier);
			// The signature covers ToEnrollment of the filled fields; changing any field after
			// this point voids it.
			identity.EnrollmentSignature = EcdsaSignatures.Sign(key, TrustStore.EnrollmentPayload(identity.ToEnrollment()));
			identity.Save();
			return identity;
		}

		/// <summary>Removes this machine's identity and its key material.</summary>
		public static void Remove()
		{
			var identity = SigningIdentity.Load();
			if (identity != null)
			{
				try
				{
					if (identity.Tier == ESigningTier.LocalPassphrase)
						LocalPassphraseKeyStore.Delete(identity.KeyReference);
					else if (identity.Tier is ESigningTier.TpmHello or ESigningTier.DpapiCng && OperatingSystem.IsWindows())
						CngKeyStore.Delete(identity.KeyReference, identity.Tier);
				}
				catch (CryptographicException)
				{
					// The container may already be gone; the identity file is what matters.
				}
			}
			// The identity file is deleted even when deleting the key material failed.
			SigningIdentity.Delete();
		}
	}
}
