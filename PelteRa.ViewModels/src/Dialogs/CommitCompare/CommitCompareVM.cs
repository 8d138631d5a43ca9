/*
 * Builds a side-by-side comparison of two commits: one row per commit field, each row flagged when
 * its two values differ, plus each commit's changed-file list. Changed files come from the commit
 * entry when it already holds some. Otherwise they come from the history service, and the result
 * is written back onto the entry.
 */
using System;
using System.Collections.Generic;

using PelteRa.Services.Git;
using PelteRa.ViewModels.ToolPanes.CommitHistory;

namespace PelteRa.ViewModels.Dialogs.CommitCompare;

public class CommitCompareRowVM
{
	public string Label { get; }
	public string ValueA { get; }
	public string ValueB { get; }
	public bool IsDifferent { get; }

	public CommitCompareRowVM(string label, string valueA, string valueB)
	{
		Label = label;
		ValueA = valueA ?? string.Empty;
		ValueB = valueB ?? string.Empty;
		// Both values were already turned from null into empty, so a missing value and an empty
		// one count as equal; the comparison is case-sensitive.
		IsDifferent = !string.Equals(ValueA, ValueB, StringComparison.Ordinal);
	}
}

public class CommitCompareVM
{
	public string Title { get; }
	public string HeaderA { get; }
	public string HeaderB { get; }
	public IReadOnlyList<CommitCompareRowVM> Rows { get; }
	public IReadOnlyList<ChangedFileInfo> ChangedFilesA { get; }
	public IReadOnlyList<ChangedFileInfo> ChangedFilesB { get; }

	public CommitCompareVM(CommitEntryVM commitA, CommitEntryVM commitB, string repoPath, IGitHistoryService historyService)
	{
		Title = "Version comparison: " + commitA.ShortSha + " ↔ " + commitB.ShortSha;
		HeaderA = "Version " + commitA.ShortSha;
		HeaderB = "Version " + commitB.ShortSha;

		Rows = new List<CommitCompareRowVM>
		{
			new("Version ID", commitA.ShortSha, commitB.ShortSha),
			new("Author", FormatAuthor(commitA), FormatAuthor(commitB)),
			new("Date", commitA.Date.ToString("yyyy-MM-dd HH:mm:ss"), commitB.Date.ToString("yyyy-MM-dd HH:mm:ss")),
			new("Change Type", commitA.CommitType, commitB.CommitType),
			new("Summary", commitA.Summary, commitB.Summary),
			new("Motivation", commitA.Motivation, commitB.Motivation),
			new("Changes", commitA.Changes, commitB.Changes),
			new("Impact", commitA.Impact, commitB.Impact),
			new("Reference", commitA.RelatedReference, commitB.RelatedReference),
			new("Baseline/Tag", NullIfEmpty(commitA.BaselineTag), NullIfEmpty(commitB.BaselineTag)),
		};

		// A successful load writes into commitA and commitB, so building this view model changes
		// the entries passed in.
		ChangedFilesA = LoadChangedFiles(historyService, repoPath, commitA);
		ChangedFilesB = LoadChangedFiles(historyService, repoPath, commitB);
	}

	private static string FormatAuthor(CommitEntryVM commit)
	{
		if (string.IsNullOrEmpty(commit.AuthorEmail))
		{
			return commit.Author;
		}
		return commit.Author + " <" + commit.AuthorEmail + ">";
	}

	private static string NullIfEmpty(string value)
	{
		// A whitespace-only tag becomes null here and empty in the row, so "  " beside no tag is
		// not marked different.
		if (!string.IsNullOrWhiteSpace(value))
		{
			return value;
		}
		return null;
	}

	private static IReadOnlyList<ChangedFileInfo> LoadChangedFiles(IGitHistoryService historyService, string repoPath, CommitEntryVM commit)
	{
		// An empty list is not treated as cached, so a commit with no changed files is asked of
		// the service again on every comparison.
		if (commit.ChangedFiles.Count > 0)
		{
			return commit.ChangedFiles;
		}

		try
		{
			var loaded = historyService.GetChangedFiles(repoPath, commit.Sha);
			commit.ChangedFiles = loaded;
			commit.FilesChangedCount = loaded.Count;
			return loaded;
		}
		catch (Exception)
		{
			// Any failure gives an empty list and leaves the entry untouched, so a later
			// comparison retries the load.
			return Array.Empty<ChangedFileInfo>();
		}
	}
}
