using System;
using System.Linq;

using PelteRa.Assessment.Core.StructuredDocuments;
using PelteRa.Services.Git;

using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.Observables;

namespace PelteRa.ViewModels.ToolPanes.ItemHistory;

/// <summary>
/// A single attribute changed between two revisions of an item.
/// </summary>
public sealed class AttributeChangeVM : ObservableObject
{
	/// <summary>
	/// Attribute name/key (e.g. "Description", "Client Requirement Id").
	/// </summary>
	public string Name { get; }

	/// <summary>
	/// Previous value (null if the attribute was added).
	/// </summary>
	public string? Before { get; }

	/// <summary>
	/// New value (null if the attribute was removed).
	/// </summary>
	public string? After { get; }

	/// <summary>
	/// Constructor.
	/// </summary>
	public AttributeChangeVM(StrDocAttributeChange change)
	{
		Name = change.Name;
		Before = change.Before;
		After = change.After;
	}
}

/// <summary>
/// A revision of a single item as shown in the item history table: 
/// version (commit), author, date, commit comment, 
/// the commit identifier, and the changed attributes.
/// </summary>
public sealed class ItemHistoryEntryVM : ObservableObject
{
	/// <summary>
	/// Sequential position of the revision in the history.
	/// </summary>
	public int RevisionIndex { get; }

	/// <summary>
	/// Commit (revision) date.
	/// </summary>
	public DateTimeOffset Date { get; }

	/// <summary>
	/// Commit author.
	/// </summary>
	public string Author { get; }

	/// <summary>
	/// Commit comment (full commit message).
	/// </summary>
	public string CommitComment { get; }

	/// <summary>
	/// Short (abbreviated) commit identifier.
	/// </summary>
	public string ShortSha { get; }

	/// <summary>
	/// Full commit identifier (SHA).
	/// </summary>
	public string CommitSha { get; }

	/// <summary>
	/// Type of change this revision introduced 
	/// (Added, Removed, Changed).
	/// </summary>
	public string ChangeKind { get; }

	/// <summary>
	/// Attributes changed compared to the previous version of the item.
	/// </summary>
	public ObservableCollection<AttributeChangeVM> AttributeChanges { get; } = [];

	/// <summary>
	/// Constructor.
	/// </summary>
	public ItemHistoryEntryVM(ItemHistoryEntry entry, int revisionIndex)
	{
		// The index is supplied by the caller, not taken from the entry, so ordering and numbering
		// belong to the producer of the entries.
		RevisionIndex = revisionIndex;
		Date = entry.Revision.Date;
		Author = entry.Revision.Author;
		CommitComment = entry.Revision.CommitMessage;
		ShortSha = entry.Revision.ShortSha;
		CommitSha = entry.Revision.CommitSha;
		ChangeKind = Describe(entry.Kind);

		// Attribute changes are copied once at construction; later changes to the entry are not
		// reflected here.
		foreach (var c in entry.AttributeChanges.Select(c => new AttributeChangeVM(c)))
			AttributeChanges.Add(c);
	}


	/// <summary>
	/// Any kind other than Added or Removed is shown as "Changed".
	/// </summary>
	private static string Describe(StrDocChangeKind kind) =>
		kind switch
		{
			StrDocChangeKind.Added => "Added",
			StrDocChangeKind.Removed => "Removed",
			_ => "Changed",
		};
}
