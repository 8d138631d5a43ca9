using System.Security.Cryptography;
using System.Text;

namespace PelteRa.Services.Security;

/// <summary>
/// Encrypts small secrets for files that PelteRa keeps under the user's AppData, with DPAPI
/// for the current user: another account, or another machine, cannot read them back
/// </summary>
public static class DataProtection
{
	/// <summary>
	/// Ciphertext for a secret, or an empty string for nothing: the caller stores the result in
	/// a field already named for DPAPI protection, so an unset secret and an encrypted one read
	/// alike in the file
	/// </summary>
	public static string Protect(string plaintext)
	{
		// A null or empty secret never reaches DPAPI, so an unset field stays empty rather than
		// becoming ciphertext of nothing.
		if (string.IsNullOrEmpty(plaintext))
			return string.Empty;
		// No extra entropy is used, so any process running as this user can unprotect the value.
		byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(plaintext), optionalEntropy: null, DataProtectionScope.CurrentUser);
		return Convert.ToBase64String(cipher);
	}

	/// <summary>The secret, or an empty string when the value is empty or is not base64</summary>
	/// <remarks>
	/// When DPAPI refuses the bytes (another user, another machine, a value not written by
	/// <see cref="Protect"/>), the decoded bytes are returned as UTF-8 text
	/// </remarks>
	public static string Unprotect(string stored)
	{
		if (string.IsNullOrEmpty(stored))
			return string.Empty;
		byte[] cipher;
		try
		{
			cipher = Convert.FromBase64String(stored);
		}
		catch (FormatException)
		{
			// Not base64 at all, so nothing this class wrote
			return string.Empty;
		}
		try
		{
			// DPAPI fails for a value protected by another user or on another machine, and for
			// bytes it never protected.
			byte[] clear = ProtectedData.Unprotect(cipher, optionalEntropy: null, DataProtectionScope.CurrentUser);
			return Encoding.UTF8.GetString(clear);
		}
		catch (Exception)
		{
		}
		try
		{
			// When DPAPI refuses, the decoded base64 bytes are handed back as text, so a stored
			// value that is merely base64 of the plain secret still reads back.
			return Encoding.UTF8.GetString(cipher);
		}
		catch (Exception)
		{
			return string.Empty;
		}
	}
}
