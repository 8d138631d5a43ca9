namespace PelteRa.ViewModels.Services.Documents;

/// <summary>
/// A proposed direct project-file change, parked for user confirmation in the chat pane
/// before anything is written. Rejecting simply never applies.
/// </summary>
public sealed class PendingFileChange
{
	/// <summary>project-relative path of the file being changed.</summary>
	public string RelativePath { get; init; } = string.Empty;

	/// <summary>e.g. Appended, Replaced, Created.</summary>
	public string Action { get; init; } = string.Empty;

	/// <summary>short excerpt of the text being replaced (empty for appends/creations).</summary>
	public string BeforePreview { get; init; } = string.Empty;

	/// <summary>short excerpt of the text being added.</summary>
	public string AfterPreview { get; init; } = string.Empty;

	/// <summary>Applies the change; returns the tool-result text, or an error.</summary>
	public System.Func<string> ApplyFn { get; init; } = () => "applied";

	/// <summary>True when the open document is to be rebuilt from disk after the change is applied.</summary>
	public bool ReloadAfter { get; init; }
}
