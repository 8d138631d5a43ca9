using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using PelteRa.Services.Security;

namespace PelteRa.Services.Jira;

/// <summary>
/// Per-machine Jira API tokens for the Bug Assistant, keyed by host and written into PelteRa's own AppData folder, with each token
/// encrypted by <see cref="DataProtection"/>
/// </summary>
public sealed class JiraCredentialService : IJiraCredentialService
{
	private static readonly string StorePath = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData ), "PelteRa", "jira-credentials.json" );

	/// <summary>
	/// Token holds the DPAPI ciphertext from DataProtection, never the plain token.
	/// </summary>
	private sealed record Entry( string Email, string Token );

	public void Store( string host, string email, string apiToken )
	{
		var all = Load();
		// Storing for a host already present replaces its entry, email included.
		all[ Norm( host ) ] = new Entry( email, DataProtection.Protect( apiToken ) );
		Save( all );
	}

	public (string Email, string Token)? Get( string host )
	{
		var all = Load();
		if ( !all.TryGetValue( Norm( host ), out Entry? entry ) )
		{
			return null;
		}
		// A token that no longer decrypts comes back as text that may not be the token, with the
		// email intact.
		return ( entry.Email, DataProtection.Unprotect( entry.Token ) );
	}

	public void Remove( string host )
	{
		var all = Load();
		// The file is rewritten only when the host was actually present.
		if ( all.Remove( Norm( host ) ) )
		{
			Save( all );
		}
	}

	/// <summary>The host of a URL, the key for Store/Get/Remove</summary>
	public static string? HostOf( string url )
	{
		// A bare "example.atlassian.net" fails as absolute and is retried with https; a null url
		// throws here.
		if ( !Uri.TryCreate( url.Trim(), UriKind.Absolute, out var uri ) )
		{
			// Trying again as host-only, the Settings page lets someone type the host without a scheme
			if ( Uri.TryCreate( "https://" + url.Trim(), UriKind.Absolute, out uri ) )
			{
				return uri.Host;
			}
			return null;
		}
		return uri.Host;
	}

	private static Dictionary<string, Entry> Load()
	{
		try
		{
			if ( File.Exists( StorePath ) )
			{
				return JsonSerializer.Deserialize<Dictionary<string, Entry>>( File.ReadAllText( StorePath ) ) ?? new Dictionary<string, Entry>();
			}
		}
		catch ( Exception )
		{
			// A missing or unreadable store is simply "no tokens saved"
		}
		return new Dictionary<string, Entry>();
	}

	private static void Save( Dictionary<string, Entry> all )
	{
		try
		{
			string? directory = Path.GetDirectoryName( StorePath );
			if ( directory != null && !Directory.Exists( directory ) )
			{
				Directory.CreateDirectory( directory );
			}
			// Each write replaces the whole file with every host, read just before; two writers at
			// once can lose one's change.
			File.WriteAllText( StorePath, JsonSerializer.Serialize( all, new JsonSerializerOptions { WriteIndented = true } ) );
		}
		catch ( Exception )
		{
			// A token that cannot be saved is simply not saved, never a thrown exception
		}
	}

	private static string Norm( string host )
	{
		// " Example.COM " and "example.com" name the same entry.
		return host.Trim().ToLowerInvariant();
	}
}
