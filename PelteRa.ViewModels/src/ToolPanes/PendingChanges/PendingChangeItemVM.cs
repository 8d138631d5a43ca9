using System;
using System.IO;

using PelteRa.Services.Git;

using Utilities.DotNet.Observables;


namespace PelteRa.ViewModels.ToolPanes.PendingChanges;

/// <summary>
/// View model for a single pending change entry, 
/// with selection state for commit.
/// </summary>
public class PendingChangeItemVM : ObservableObject
{
	/// <summary>
	/// Status of the change (Added, Modified, Deleted, Renamed, etc.).
	/// </summary>
	public EFileStatus Status { get; }

	/// <summary>
	/// Relative path of the changed file.
	/// </summary>
	public string FilePath { get; }

	/// <summary>
	/// Document type inferred from file extension (Configuration, Structured Document, Text, etc.).
	/// </summary>
	public string? DocumentType { get; }

	/// <summary>
	/// Last modified date time, if known (filesystem date for the working copy).
	/// </summary>
	public DateTimeOffset? LastModified { get; }


	#region Properties bound to UI

	private bool m_isSelected;

	/// <summary>
	/// Whether the item is checked for commit.
	/// </summary>
	public bool IsSelected
	{
		get => m_isSelected;
		set
		{
			if (m_isSelected == value)
				return;
			
			m_isSelected = value;
			OnPropertyChanged(nameof(IsSelected));
		}
	}

	#endregion


	/// <summary>
	/// Constructor from <see cref="PendingChangeInfo"/>.
	/// </summary>
	public PendingChangeItemVM(PendingChangeInfo info)
	{
		Status = info.Status;
		FilePath = info.FilePath;
		LastModified = info.LastModified;

		DocumentType = InferDocumentType(info.FilePath);

		// Setting this before any handler is attached raises a change notification that nobody
		// observes.
		IsSelected = true;	// all items are checked by default.
	}


	private static string InferDocumentType(string filePath)
	{
		var ext = Path.GetExtension(filePath);
		// Extensions are compared in lower case, so ".XML" maps the same as ".xml". Unknown
		// extensions are shown in upper case without the dot, so "a.csv" becomes "CSV"; a path
		// with no extension yields "Unknown".
		return ext?.ToLowerInvariant() switch
		{
			".xml"       => "Structured Document",
			".json"      => "Configuration",
			".txt"       => "Text",
			".md"        => "Markdown",
			_            => string.IsNullOrEmpty(ext) ? "Unknown"
							 : ext.TrimStart('.').ToUpperInvariant()
		};
	}
}
