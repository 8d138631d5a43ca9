using System;
using System.Collections.Generic;
using System.Linq;

using PelteRa.Services.Git;
using PelteRa.ViewModels.Dialogs.Versioning;

namespace PelteRa.ViewModels.Dialogs.FileDiff;

/// <summary>
/// View model for the per-commit file diff. It compares two versions of a
/// user-selected version-controlled file. A text-readable file (.strdoc/.txt/…)
/// is shown as plain text; a StrDoc additionally as a structured, hunk-grouped
/// comparison. The file type decides which is shown
/// (<see cref="HasStrDocDiff"/>), and StrDoc parsing defensively falls back to the
/// plain-text view when either version fails to parse.
/// </summary>
public class FileDiffVM
{
	public string Title { get; }
	public string HeaderA { get; }
	public string HeaderB { get; }
	public IReadOnlyList<FileDiffLine> DiffLines { get; }
	public int AddedCount { get; }
	public int RemovedCount { get; }
	public int UnchangedCount { get; }

	public bool IsStrdoc { get; }

	/// <summary>One-line summary, e.g. "+2 / -1 / 3 unchanged" (text) or the StrDoc op counts.</summary>
	public string Summary { get; }

	/// <summary>Structured StrDoc comparison; <c>null</c> for text files or unparseable StrDoc content.</summary>
	public StrDocComparisonVM StrDoc { get; }

	/// <summary>True when the structured StrDoc view is available (a StrDoc that parsed).</summary>
	public bool HasStrDocDiff => StrDoc != null;

	/// <summary>Shown for a StrDoc whose content did not parse, falling back to the plain-text view.</summary>
	public bool ShowTextFallbackBanner => IsStrdoc && StrDoc == null;

	/// <summary>The plain-text diff is the whole view for a text file, and the fallback for an unparseable StrDoc.</summary>
	public bool ShowTextDiff => StrDoc == null;

	public FileDiffVM(string headerA, string contentA, string headerB, string contentB, string fileName, bool isStrdoc)
	{
		HeaderA = headerA;
		HeaderB = headerB;
		IsStrdoc = isStrdoc;
		Title = "Compare: " + fileName;

		var service = new FileDiffService();
		// The text diff is always computed first, so a StrDoc that fails to parse still has a view
		// to fall back to.
		DiffLines = service.ComputeDiff(contentA, contentB);
		AddedCount = DiffLines.Count(l => l.Kind == EFileDiffLineKind.Added);
		RemovedCount = DiffLines.Count(l => l.Kind == EFileDiffLineKind.Removed);
		// Normal lines are the unchanged ones; for text files the summary reads e.g. "+2 / -1 / 3
		// unchanged".
		UnchangedCount = DiffLines.Count(l => l.Kind == EFileDiffLineKind.Unchanged);
		Summary = $"+{AddedCount} / -{RemovedCount} / {UnchangedCount} unchanged";

		// Structured comparison needs both versions; a missing side (file added or deleted) shows
		// only the text diff.
		if (isStrdoc && contentA != null && contentB != null)
		{
			try
			{
				StrDoc = new StrDocComparisonVM(contentA, contentB);
				// For a parsed StrDoc the structured op counts replace the line counts in the
				// summary.
				Summary = StrDoc.Summary;
			}
			catch
			{
				// The plain-text diff (already computed) remains the fallback.
				StrDoc = null;
			}
		}
	}
}
