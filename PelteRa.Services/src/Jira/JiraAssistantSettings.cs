using System;
using System.IO;
using System.Text.Json;

namespace PelteRa.Services.Jira;

/// <summary>What the Bug Assistant is allowed to do with Jira, persisted per machine</summary>
public sealed class JiraAssistantSettings
{
	/// <summary>
	/// The default is read-only: searching and reading issues is useful the moment a credential exists, and "propose" means a card someone
	/// confirms, so neither silently writes
	/// </summary>
	public JiraAssistantAccess Access { get; set; } = JiraAssistantAccess.ReadOnly;

	/// <summary>
	/// Per Windows user: ApplicationData is the roaming profile folder.
	/// </summary>
	private static readonly string SettingsFilePath = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData ), "PelteRa", "jira-assistant.json" );

	public static JiraAssistantSettings Load()
	{
		try
		{
			if ( File.Exists( SettingsFilePath ) )
			{
				// A file holding the JSON literal null deserializes to null and falls through to
				// the defaults.
				var loaded = JsonSerializer.Deserialize<JiraAssistantSettings>( File.ReadAllText( SettingsFilePath ) );
				if ( loaded != null )
				{
					return loaded;
				}
			}
		}
		catch ( Exception )
		{
			// An unreadable file means the defaults, never a thrown startup
		}
		return new JiraAssistantSettings();
	}

	public void Save()
	{
		string? directory = Path.GetDirectoryName( SettingsFilePath );
		if ( directory != null )
		{
			Directory.CreateDirectory( directory );
		}
		// Unlike Load, errors writing here propagate to the caller.
		File.WriteAllText( SettingsFilePath, JsonSerializer.Serialize( this, new JsonSerializerOptions { WriteIndented = true } ) );
	}

	/// <summary>The sentence the Settings page shows next to each level</summary>
	public static string Describe( JiraAssistantAccess access )
	{
		// An enum value without a sentence shows its own name rather than throwing.
		return access switch
		{
			JiraAssistantAccess.Off => "Off — the assistant has no Jira tools",
			JiraAssistantAccess.ReadOnly => "Read-only — search and read issues, list linked rows",
			JiraAssistantAccess.ReadAndPropose => "Read & propose — writes become approval cards you confirm",
			_ => access.ToString(),
		};
	}
}
