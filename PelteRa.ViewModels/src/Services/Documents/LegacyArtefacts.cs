using System.Collections.Generic;
using System.Linq;

namespace PelteRa.ViewModels.Services.Documents;

/// <summary>
/// The set of retired document types this build recognises by extension. Extension matching is
/// the whole story for these.
/// </summary>
public static class LegacyArtefacts
{
	public const string FIT_EXTENSION = ".sfit";
	public const string FMEA_EXTENSION = ".sfmea";
	public const string FTA_EXTENSION = ".fta";

	/// <returns>The artefact for <paramref name="path"/>, or null when its extension is not a retired type.</returns>
	public static LegacyArtefact? For(string? path)
	{
		if (string.IsNullOrWhiteSpace(path))
			return null;

		string extension;
		try
		{
			// GetExtension can throw ArgumentException on malformed path characters; such a path
			// is treated as not a retired type.
			extension = System.IO.Path.GetExtension(path);
		}
		catch (System.ArgumentException)
		{
			return null;
		}
		// A name without an extension, or ending in a dot, yields an empty string and is not a
		// retired type.
		if (extension.Length == 0)
			return null;

		// Case-insensitive, so ".SFIT" matches; the returned extension includes the leading dot,
		// as the records store it.
		return All.FirstOrDefault(a => string.Equals(a.Extension, extension, System.StringComparison.OrdinalIgnoreCase));
	}

	public static bool IsLegacyArtefact(string? path) => For(path) is not null;

	/// <summary>
	/// Message shown when the shell is asked to open one of these but Windows has no association for
	/// it. Stays in code rather than on the artefact record so the ViewModel layer owns its own prose.
	/// </summary>
	public static string NoHandlerMessage(LegacyArtefact artefact) =>
		$"This is a {artefact.DisplayName} ({artefact.Extension}), which opens in {artefact.ApplicationName}.\n\n" +
		$"Windows has no application registered for {artefact.Extension} files on this computer. " +
		$"Install {artefact.ApplicationName}, or open the file from there.";

	public static IReadOnlyList<LegacyArtefact> All { get; } = new[]
	{
		new LegacyArtefact(FIT_EXTENSION, "reliability prediction", "SafeFIT"),
		new LegacyArtefact(FMEA_EXTENSION, "FMEA worksheet", "SafeFMEA"),
		new LegacyArtefact(FTA_EXTENSION, "fault tree", "SafeTree"),
	};
}
