using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PelteRa.Assessment.Core.Versioning;

namespace PelteRa.Services.Identity;

/// <summary>What the identity picker needs to show about a certificate in the personal store</summary>
/// <param name="Thumbprint">The store's identifier for it</param>
/// <param name="Subject">The certificate's simple name, what the picker lists by</param>
/// <param name="Issuer">Who issued it</param>
/// <param name="NotAfter">When it stops being usable, shown so an expiring enrolment is spotted</param>
/// <param name="Algorithm">e.g. "ECDSA P-256" or "RSA 2048"</param>
/// <param name="IsMachineTrusted">Whether this computer trusts its chain</param>
public sealed record CertificateChoice( string Thumbprint, string Subject, string Issuer, DateTimeOffset NotAfter, string Algorithm, bool IsMachineTrusted )
{
	/// <summary>The line the picker shows for this certificate</summary>
	public string Label =>
		$"{Subject} — {Algorithm}, until {NotAfter:yyyy-MM-dd}, issued by {Issuer}" +
		( IsMachineTrusted ? string.Empty : " (not trusted by this computer)" );
}

/// <summary>
/// Lists and opens the certificates in the user's personal store (<c>CurrentUser\My</c>), where a
/// signing certificate already lives: this reads a key that already exists rather than minting one
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform( "windows" )]
public static class CertificateStoreKeys
{
	/// <summary>
	/// The certificates usable for signing: with a private key, valid now and of a supported key
	/// type, the ones this computer trusts first, then by subject
	/// </summary>
	public static IReadOnlyList<CertificateChoice> List()
	{
		var choices = new List<CertificateChoice>();
		using ( var store = new X509Store( StoreName.My, StoreLocation.CurrentUser ) )
		{
			store.Open( OpenFlags.OpenExistingOnly );
			// Local time is compared against NotAfter and NotBefore, which X509Certificate2 also
			// reports in local time.
			DateTime now = DateTime.Now;
			foreach ( X509Certificate2 cert in store.Certificates )
			{
				try
				{
					// Without a private key, or outside its validity window, a certificate cannot
					// sign, so it is never offered.
					if ( !cert.HasPrivateKey || cert.NotAfter < now || cert.NotBefore > now )
					{
						continue; // no private key, expired or not yet valid
					}
					string? algorithm = AlgorithmOf( cert );
					// Certificates with keys other than ECDSA or RSA are left out of the list.
					if ( algorithm == null )
					{
						continue;
					}
					choices.Add( new CertificateChoice(
						cert.Thumbprint,
						cert.GetNameInfo( X509NameType.SimpleName, forIssuer: false ),
						cert.GetNameInfo( X509NameType.SimpleName, forIssuer: true ),
						cert.NotAfter,
						algorithm,
						IsMachineTrusted: PkiCertSignatures.IsMachineTrusted( cert, Array.Empty<X509Certificate2>() ) ) );
				}
				catch ( CryptographicException ) // A cert whose chain or key cannot be read is skipped, not a crash of the picker
				{
				}
			}
			// Trusted certificates come first (true sorts before false when descending), then by
			// subject, ignoring case.
			return choices.OrderByDescending( c => c.IsMachineTrusted ).ThenBy( c => c.Subject, StringComparer.CurrentCultureIgnoreCase ).ToList();
		}
	}

	/// <exception cref="CryptographicException">The thumbprint is not in the personal store</exception>
	public static X509Certificate2 Open( string thumbprint )
	{
		using var store = new X509Store( StoreName.My, StoreLocation.CurrentUser );
		store.Open( OpenFlags.OpenExistingOnly );
		// validOnly false still finds an expired or untrusted certificate by its thumbprint.
		X509Certificate2Collection matches = store.Certificates.Find( X509FindType.FindByThumbprint, thumbprint, validOnly: false );
		if ( matches.Count == 0 )
		{
			// Throws the same exception type documented above so callers catch one thing for a
			// missing thumbprint.
			throw new CryptographicException( $"No certificate with thumbprint {thumbprint} is in the personal store." );
		}
		// Returned as a copy, so it outlives the store it was found in
		return new X509Certificate2( matches[ 0 ] );
	}

	/// <summary>"ECDSA P-256" or "RSA 2048", or null for a key type PelteRa cannot sign with</summary>
	public static string? AlgorithmOf( X509Certificate2 cert )
	{
		// ECDSA is tried first, so a certificate yields one algorithm label. For a 256-bit curve
		// KeySize gives "ECDSA P-256".
		using ( ECDsa? ec = cert.GetECDsaPublicKey() )
		{
			if ( ec is not null )
			{
				return $"ECDSA P-{ec.KeySize}";
			}
			using ( RSA? rsa = cert.GetRSAPublicKey() )
			{
				return rsa is not null ? $"RSA {rsa.KeySize}" : null;
			}
		}
	}

	/// <summary>The certificate's ECDSA private key, or else its RSA one</summary>
	/// <exception cref="CryptographicException">The certificate has neither</exception>
	public static AsymmetricAlgorithm OpenPrivateKey( X509Certificate2 cert )
	{
		// The returned key is owned by the caller, who disposes it.
		return (AsymmetricAlgorithm?)cert.GetECDsaPrivateKey() ?? cert.GetRSAPrivateKey() ?? throw new CryptographicException( "The certificate's private key is not available." );
	}
}
