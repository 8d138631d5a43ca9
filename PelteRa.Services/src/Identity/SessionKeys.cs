using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using PelteRa.Assessment.Core.Versioning;

namespace PelteRa.Services.Identity
{
	/// <summary>
	/// A time-limited signing key armed by a deliberate unlock. Minting the key performs one
	/// prompt or password entry; every signature before the key's expiry is then silent. The
	/// key is enrolled and issuer-signed by the holder's identity (TrustStore.SessionPayload),
	/// so a leaked session key lets an attacker sign only as that identity, inside the window.
	/// </summary>
	public static class SessionKeys
	{
		public static string FilePath { get; set; } = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelteRa", "SessionKey.json");

		/// <summary>The longest a session key is valid.</summary>
		public static TimeSpan MaxDuration { get; } = TimeSpan.FromHours(24);

		/// <summary>A session is offered only for the tiers that prompt at each signature: the
		/// local password key and the PIV card.</summary>
		public static bool CanUnlock(ESigningTier tier) => tier is ESigningTier.LocalPassphrase or ESigningTier.TpmHello;

		/// <summary>The live session, when one exists and has not expired (an expired file is
		/// removed on read). Malformed or locked files read as no session.</summary>
		public static SessionKey? Current()
		{
			try
			{
				// A missing file is the normal locked state and is not an error.
				if (!File.Exists(FilePath))
					return null;
				var session = JsonSerializer.Deserialize<SessionKey>(File.ReadAllText(FilePath));
				// An expired or empty session is deleted here, so a later call sees no file rather
				// than a stale key.
				if (session == null || !session.IsActive(DateTimeOffset.UtcNow))
				{
					Lock();
					return null;
				}
				return session;
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
			{
				// Malformed or locked files read as no session instead of throwing, so signing
				// falls back to prompting.
				return null;
			}
		}

		/// <summary>
		/// Mints a session key: generates an ECDSA key, builds the enrollment record (named
		/// for the unlocking identity), has the identity sign the record, then encrypts the key
		/// PKCS#8 with DPAPI under the current user's scope. Throws for a holder that signs
		/// freely or is not enrolled.
		/// </summary>
		public static SessionKey Unlock(ICurrentUser holder, TimeSpan duration, string deviceLabel)
		{
			// Both the key id and the enrollment are needed: the new record is issued by the
			// holder's key id and copies its vetting.
			if (holder.KeyId == null || holder.Enrollment == null)
				throw new InvalidOperationException("Unlocking a session needs an enrolled signing identity (Help → Signing identity).");
			if (!CanUnlock(holder.Tier))
				throw new InvalidOperationException(SigningTiers.Label(holder.Tier) + " signs without a prompt; there is nothing to unlock.");
			// Zero and negative durations are rejected, as is anything over MaxDuration; exactly
			// 24 hours is allowed.
			if (duration <= TimeSpan.Zero || duration > MaxDuration)
				throw new ArgumentOutOfRangeException(nameof(duration), $"A session lasts up to {MaxDuration.TotalHours} hours.");
			if (!OperatingSystem.IsWindows())
				throw new PlatformNotSupportedException("Session keys are protected with DPAPI, which needs Windows.");

			// One timestamp serves as both the enrollment time and the expiry base, so ExpiresUtc
			// is always issued plus duration.
			var issued = DateTimeOffset.UtcNow;
			using var key = EcdsaSignatures.CreateKey();
			var publicKey = EcdsaSignatures.ExportPublicKey(key);
			var keyId = EcdsaSignatures.KeyIdOf(publicKey);
			var enrollment = new KeyEnrollment(
				KeyId: keyId,
				UserId: holder.UserId,
				DisplayName: holder.DisplayName,
				Email: holder.Email,
				Method: SigningTiers.SessionMethodOf(holder.Method),
				PublicKey: publicKey,
				EnrolledUtc: issued,
				DeviceLabel: deviceLabel,
				Signature: string.Empty,
				Vetting: holder.Enrollment.Vetting,
				IssuedByKeyId: holder.KeyId,
				ExpiresUtc: issued + duration);
			// The self-signature must come before the issuer signature, because SessionPayload is
			// built from the record that already carries it.
			enrollment = enrollment with { Signature = EcdsaSignatures.Sign(key, TrustStore.EnrollmentPayload(enrollment)) };
			enrollment = enrollment with { IssuerSignature = holder.SignPayload(TrustStore.SessionPayload(enrollment)) };

			// The plain PKCS#8 bytes exist only until Array.Clear below; only the DPAPI-protected
			// copy is written to disk.
			var pkcs8 = key.ExportPkcs8PrivateKey();
			var session = new SessionKey
			{
				KeyId = keyId,
				HolderKeyId = holder.KeyId,
				IssuedUtc = issued,
				ExpiresUtc = issued + duration,
				ProtectedPrivateKey = Convert.ToBase64String(ProtectedData.Protect(pkcs8, null, DataProtectionScope.CurrentUser)),
				Enrollment = enrollment
			};
			Array.Clear(pkcs8);
			Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
			// Writing replaces any earlier session file, so at most one session exists per user
			// profile.
			File.WriteAllText(FilePath, JsonSerializer.Serialize(session, new JsonSerializerOptions { WriteIndented = true }));
			return session;
		}

		/// <summary>Ends the session by removing the file (the key material is DPAPI-protected).</summary>
		public static void Lock()
		{
			try
			{
				// Called from Current on every expired read, so it must not throw on a missing or
				// locked file.
				if (File.Exists(FilePath))
					File.Delete(FilePath);
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				// A file that cannot be removed is left in place.
			}
		}

		/// <summary>Loads the session's signing key.</summary>
		public static ECDsa Open(SessionKey session)
		{
			if (!OperatingSystem.IsWindows())
				throw new PlatformNotSupportedException();
			// DPAPI with CurrentUser scope only decrypts under the same Windows user that minted
			// the key.
			var pkcs8 = ProtectedData.Unprotect(Convert.FromBase64String(session.ProtectedPrivateKey), null,
				DataProtectionScope.CurrentUser);
			try
			{
				// The caller owns the returned key and must dispose it.
				var key = ECDsa.Create();
				key.ImportPkcs8PrivateKey(pkcs8, out _);
				return key;
			}
			finally
			{
				// The decrypted key bytes are cleared even when the import throws.
				Array.Clear(pkcs8);
			}
		}
	}
}
