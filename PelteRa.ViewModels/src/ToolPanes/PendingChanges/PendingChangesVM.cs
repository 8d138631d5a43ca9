using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;

using PelteRa.Services.Git;
using PelteRa.ViewModels.Services.FileDiff;
using PelteRa.ViewModels.Services.Git;
using PelteRa.ViewModels.Services.Versioning;

using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.WPF.Commands;
using Utilities.DotNet.Services;

namespace PelteRa.ViewModels.ToolPanes.PendingChanges;

/// <summary>
/// ViewModel for the "Create version" panel. 
/// Shows pending changes in the working copy of the current project 
/// (files added, modified, deleted, renamed), 
/// lets the user pick which ones to include into the new version 
/// (by default everything is selected), 
/// and exposes the commands to compare a change and to create the version.
/// </summary>
public sealed class PendingChangesVM : ToolPaneVM
{
	#region Properties

	public override string Title => "Pending Changes";
	public override string ContentId => Title;

	/// <summary>
	/// Pending changes of the current project (relative to its last committed state).
	/// </summary>
	public ObservableCollection<PendingChangeItemVM> ChangedFiles { get; } = [];

	private PendingChangeItemVM? m_selectedChange;

	/// <summary>
	/// Change selected in the list (used by the Compare command).
	/// </summary>
	public PendingChangeItemVM? SelectedChange
	{
		get => m_selectedChange;
		set
		{
			// Equals works with null on both sides, so clearing an already empty selection raises
			// no notification.
			if (Equals(m_selectedChange, value))
				return;

			m_selectedChange = value;
			OnPropertyChanged(nameof(SelectedChange));
		}
	}

	/// <summary>
	/// Absolute paths currently selected for inclusion in the new version.
	/// </summary>
	public IReadOnlyList<string> SelectedFiles
		=> [.. ChangedFiles
			 .Where(f => f.IsSelected)
			 .Select(f => ResolveAbsolutePath(f.FilePath))];

	/// <summary>
	/// Whether there is at least one pending change.
	/// </summary>
	public bool HasPendingChanges => ChangedFiles.Count > 0;

	#region Commands

	/// <summary>
	/// Command to refresh the list of pending changes.
	/// </summary>
	public ICommand RefreshCommand { get; }

	/// <summary>
	/// Command to compare the selected change with its last committed version.
	/// </summary>
	public ICommand CompareCommand { get; }

	/// <summary>
	/// Command to create a new version with the selected changes.
	/// </summary>
	public ICommand CreateVersionCommand { get; }

	/// <summary>
	/// Command to close this pane (hide it in the workspace).
	/// </summary>
	public ICommand CloseCommand { get; }

	#endregion

	#endregion

	/// <summary>
	/// The services are created directly rather than taken from the service provider, so each pane
	/// owns its own instances.
	/// </summary>
	private readonly IGitService m_gitService = new GitService();
	private readonly IGitStatusService m_statusService = new GitStatusService();
	private readonly IDocumentVersioningService m_versioningService = new DocumentVersioningService();
	private readonly IFileHistoryService m_fileHistory = new GitHistoryService();


	public PendingChangesVM(WorkspaceVM workspace)
		: base(workspace)
	{
		RefreshCommand = new DelegateCommand(OnRefresh);
		CompareCommand = new DelegateCommand(OnCompare);
		CreateVersionCommand = new DelegateCommand(OnCreateVersion);
		CloseCommand = new DelegateCommand(() => Workspace.VersionsTool.IsVisible = false);

		// The pane subscribes to the workspace for its whole lifetime; Dispose removes this
		// handler.
		Workspace.PropertyChanged += OnWorkspacePropertyChanged;
	}


	/// <summary>
	/// Re-reads the pending changes from the Git repository of the current project.
	/// </summary>
	public void Refresh()
	{
		// Detach selection notifications
		foreach (var item in ChangedFiles)
			item.PropertyChanged -= OnItemPropertyChanged;

		ChangedFiles.Clear();

		var repoPath = GetCurrentRepoPath();
		// With no project or no repository, the list stays empty, but listeners are still notified
		// of the cleared state.
		if (repoPath is null)
		{
			OnPropertyChanged(nameof(HasPendingChanges));
			OnPropertyChanged(nameof(SelectedFiles));
			return;
		}

		// If loading fails partway, the items added so far remain in the list but get no handlers,
		// so their checkbox changes do not update SelectedFiles.
		try
		{
			foreach (var change in m_statusService.GetPendingChanges(repoPath))
				ChangedFiles.Add(new PendingChangeItemVM(change));

			// Rebind notifications
			foreach (var item in ChangedFiles)
				item.PropertyChanged += OnItemPropertyChanged;
		}
		catch (System.Exception ex)
		{
			_ = MessageBox.Show($"Failed to load pending changes:\n{ex.Message}", "Pending Changes", MessageBoxButton.OK, MessageBoxImage.Error);
		}

		// These notifications are raised on every path, so bindings reflect both a successful load
		// and a failed one.
		OnPropertyChanged(nameof(HasPendingChanges));
		OnPropertyChanged(nameof(SelectedFiles));
	}


	/// <inheritdoc />
	protected override void Dispose(bool disposing)
	{
		// The workspace handler is removed whether or not disposing is true.
		Workspace.PropertyChanged -= OnWorkspacePropertyChanged;

		if (disposing)
		{
			foreach (var item in ChangedFiles)
				item.PropertyChanged -= OnItemPropertyChanged;

			ChangedFiles.Clear();
		}

		base.Dispose(disposing);
	}


	private string? GetCurrentRepoPath()
	{
		var project = Workspace.CurrentProject;
		// Repository discovery starts from the project's container folder, so a repository root
		// above that folder is also found.
		return project is null
			? null
			: m_gitService.DiscoverRepositoryRoot(project.ContainerFullPath);
	}


	/// <summary>
	/// Builds the absolute path of a pending change (relative path resolved against the repository path).
	/// </summary>
	private string ResolveAbsolutePath(string relativePath)
	{
		var repoPath = GetCurrentRepoPath();
		// Git reports paths with '/'; these are converted to platform separators. Without a
		// repository, the relative path is returned unchanged.
		return repoPath is null ? relativePath : Path.Combine(repoPath, relativePath.Replace('/', Path.DirectorySeparatorChar));
	}


	private void OnRefresh() => Refresh();


	private void OnCompare()
	{
		// Either the selected change or the first item in the list.
		var change = SelectedChange
					?? ChangedFiles.FirstOrDefault();

		if (change is null)
		{
			_ = MessageBox.Show(
				"Select a file in the list to compare.",
				"Compare",
				MessageBoxButton.OK,
				MessageBoxImage.Information);
			return;
		}

		var repoPath = GetCurrentRepoPath();
		if (repoPath is null)
			return;

		var fullPath = ResolveAbsolutePath(change.FilePath);

		try
		{
			// Last committed version of the file.
			var history = m_fileHistory.GetFileHistory(repoPath, fullPath, maxCount: 1);
			// When the file has no history, such as a newly added file, the committed side is
			// null.
			string? committedContent = history.Count > 0
				? m_fileHistory.GetFileContent(repoPath, fullPath, history[0].CommitSha)
				: null;

			// Current working-copy content.
			string? currentContent = File.Exists(fullPath)
				? File.ReadAllText(fullPath)
				: null;

			var fileName = Path.GetFileName(fullPath);
			var isStrDoc = fullPath.EndsWith(".strdoc", StringComparison.OrdinalIgnoreCase);
			var committedLabel = history.Count > 0 ? $"Last version: {history[0].ShortSha}" : "Last committed version";

			if (isStrDoc)
			{
				var service = ServiceProvider.GetGlobalService<IStrDocCompareDialogService>();
				// The structured document viewer takes non-null text, so a missing side is passed
				// as an empty string.
				service!.ShowCompare(
					committedContent ?? string.Empty,
					committedLabel,
					null,
					currentContent ?? string.Empty,
					"Working copy",
					fullPath);
			}
			else
			{
				var service = ServiceProvider.GetGlobalService<IFileDiffDialogService>();
				// The plain diff dialog takes the null sides as they are; isStrDoc is always false
				// on this branch.
				service!.ShowFileDiff(
					committedLabel,
					committedContent,
					"Working copy",
					currentContent,
					fileName,
					isStrDoc);
			}
		}
		catch (Exception ex)
		{
			_ = MessageBox.Show($"Failed to compare:\n{ex.Message}", "Compare", MessageBoxButton.OK, MessageBoxImage.Error);
		}
	}


	private void OnCreateVersion()
	{
		var selected = SelectedFiles;
		// SelectedFiles is read once, so the checked set cannot change while the dialog is open.
		if (selected.Count == 0)
		{
			_ = MessageBox.Show(
				"No files selected for the new version.",
				"Create Version",
				MessageBoxButton.OK,
				MessageBoxImage.Warning);
			return;
		}

		var repoPath = GetCurrentRepoPath();
		if (repoPath is null)
		{
			_ = MessageBox.Show(
				"No Git repository found for the current project.",
				"Create Version",
				MessageBoxButton.OK,
				MessageBoxImage.Warning);
			return;
		}

		// Ask for the version description.
		var commitDialog = ServiceProvider.GetGlobalService<IGitDialogService>();
		var description = commitDialog!.ShowCommitDialog();
		// An empty or whitespace-only description is handled the same way as a cancelled dialog,
		// and no commit is made.
		if (string.IsNullOrWhiteSpace(description))
			return; // cancelled

		try
		{
			// Only the checked files are committed. Motivation, changes, impact and reference are
			// left unset, no baseline is tagged and nothing is pushed.
			var request = new VersionRequest(
				EVersionChangeType.Other,
				Summary: description,
				Motivation: null,
				Changes: null,
				Impact: null,
				Reference: null,
				SelectedFiles: selected,
				CreateBaseline: false,
				PushAfterCommit: false);

			var commit = m_versioningService.CreateProjectVersion(repoPath, request);

			_ = MessageBox.Show(
				$"Version created successfully.\nCommit: {commit.ShortSha} — {commit.Message}",
				"Create Version",
				MessageBoxButton.OK,
				MessageBoxImage.Information);

			// Refresh only runs after a successful commit, so the committed files drop out of the
			// list; when creation fails, the selection is kept.
			Refresh();
		}
		catch (Exception ex)
		{
			_ = MessageBox.Show($"Failed to create version:\n{ex.Message}", "Create Version Error", MessageBoxButton.OK, MessageBoxImage.Error);
		}
	}


	private void OnWorkspacePropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		// Switching projects reloads the list for the new repository.
		if (e.PropertyName == nameof(WorkspaceVM.CurrentProject))
			Refresh();
	}


	private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		// Checkbox changes notify on SelectedFiles so that bindings recompute the selected path
		// list.
		if (e.PropertyName == nameof(PendingChangeItemVM.IsSelected))
			OnPropertyChanged(nameof(SelectedFiles));
	}
}
