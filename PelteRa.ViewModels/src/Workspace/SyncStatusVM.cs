using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Threading;
using I18N.DotNet;
using JetBrains.Annotations;
using PelteRa.Models.Projects;
using PelteRa.Services.Git;
using PelteRa.ViewModels.Dialogs.Sync;
using Utilities.DotNet.Observables;
using Utilities.DotNet.WPF.Commands;

namespace PelteRa.ViewModels.Workspace;

/// <summary>
/// Description of the sync status chip's viewmodel
/// </summary>
public sealed class SyncStatusVM : ObservableDisposableObject
{
    /// <summary>
    /// Polling interval for auto-syncing
    /// </summary>
    private static readonly TimeSpan POLL_INTERVAL = TimeSpan.FromSeconds(60d);

    /// <summary>
    /// Gets the current sync state
    /// </summary>
    private ESyncState m_syncStatus;

    /// <summary>
    /// Current sync status state
    /// </summary>
    public ESyncState State
    {
        get => m_syncStatus;
        private set
        {
            if (m_syncStatus == value) return;
            m_syncStatus = value;
            OnPropertyChanged(nameof(State));
        }
    }

    /// <summary>
    /// m_stateText
    /// </summary>
    private string m_stateText = string.Empty;

    /// <summary>
    /// String representation of sync status
    /// </summary>
    public string StateText
    {
        get => m_stateText;
        private set
        {
            if (string.Equals(m_stateText, value, StringComparison.Ordinal)) return;
            m_stateText = value;
            OnPropertyChanged(nameof(StateText));
        }
    }

    /// <summary>
    /// m_detailText
    /// </summary>
    private string m_detailText = string.Empty;

    /// <summary>
    /// String representation of sync status detail
    /// </summary>
    public string DetailText
    {
        get => m_detailText;
        private set
        {
            if (string.Equals(m_detailText, value, StringComparison.Ordinal)) return;
            m_detailText = value;
            OnPropertyChanged(nameof(DetailText));
        }
    }

    /// <summary>
    /// m_toolTipText
    /// </summary>
    private string m_toolTipText = string.Empty;

    /// <summary>
    /// String representation of sync status tooltip
    /// </summary>
    public string ToolTipText
    {
        get => m_toolTipText;
        private set
        {
            if (string.Equals(m_toolTipText, value, StringComparison.Ordinal)) return;
            m_toolTipText = value;
            OnPropertyChanged(nameof(ToolTipText));
        }
    }

    /// <summary>
    /// Gets if currently syncing
    /// </summary>
    public bool IsBusy
    {
        get => m_isBusy;
        private set
        {
            if (m_isBusy == value) return;
            m_isBusy = value;
            OnPropertyChanged(nameof(IsBusy));
        }
    }

    /// <summary>
    /// Gets if there are any conflicts
    /// </summary>
    public bool HasConflicts
    {
        get => m_hasConflicts;
        private set
        {
            if (m_hasConflicts == value) return;
            m_hasConflicts = value;
            OnPropertyChanged(nameof(HasConflicts));
        }
    }

    /// <summary>
    /// Gets or sets the popup open state
    /// </summary>
    public bool IsPopupOpen
    {
        get => m_isPopupOpen;
        set
        {
            if (m_isPopupOpen == value) return;
            m_isPopupOpen = value;
            OnIsPopupOpenChanged();
            OnPropertyChanged(nameof(IsPopupOpen));
        }
    }

    /// <summary>
    /// Gets the current sync dialog
    /// </summary>
    public SyncDialogVM? Sync
    {
        get => m_syncDialog;
        private set
        {
            if (Equals(m_syncDialog, value)) return;
            m_syncDialog = value;
            OnPropertyChanged(nameof(Sync));
        }
    }

    /// <summary>
    /// Gets the ResolveConflictsCommand command
    /// </summary>
    public IDelegateCommand ResolveConflictsCommand { get; }

    /// <summary>
    /// Gets the TeamServerSettingsCommand command
    /// </summary>
    public IDelegateCommand TeamServerSettingsCommand { get; }

    /// <summary>
    /// Gets the m_git
    /// </summary>
    private readonly IGitService m_git = new GitService();

    /// <summary>
    /// Gets the m_sync
    /// </summary>
    private readonly IGitSyncService m_sync = new GitSyncService();

    /// <summary>
    /// Gets the m_remote
    /// </summary>
    private readonly IGitRemoteService m_remote = new GitRemoteService();

    /// <summary>
    /// Gets the m_status
    /// </summary>
    private readonly IGitStatusService m_status = new GitStatusService();

    /// <summary>
    /// Gets the m_workspace
    /// </summary>
    private readonly WorkspaceVM m_workspace;

    /// <summary>
    /// Gets the m_pollTimer
    /// </summary>
    private readonly DispatcherTimer m_pollTimer;

    /// <summary>
    /// Gets the m_repoPath
    /// </summary>
    private string? m_repoPath;

    /// <summary>
    /// Gets the m_attachGeneration
    /// </summary>
    private int m_attachGeneration;

    /// <summary>
    /// Gets the m_refreshing
    /// </summary>
    private bool m_refreshing;

    /// <summary>
    /// Gets the m_refreshPending
    /// </summary>
    private bool m_refreshPending;

    /// <summary>
    /// m_disposed
    /// </summary>
    private bool m_disposed;

    /// <summary>
    /// m_isBusy
    /// </summary>
    private bool m_isBusy;

    /// <summary>
    /// m_hasConflicts
    /// </summary>
    private bool m_hasConflicts;

    /// <summary>
    /// m_isPopupOpen
    /// </summary>
    private bool m_isPopupOpen;

    /// <summary>
    /// m_syncDialog
    /// </summary>
    private SyncDialogVM? m_syncDialog;

    /// <summary>
    /// Constructs <see cref="SyncStatusVM"/> with the provided parameters
    /// </summary>
    /// <param name="workspace">Handle to the <see cref="WorkspaceVM"/></param>
    public SyncStatusVM(WorkspaceVM workspace)
    {
        m_workspace = workspace;
        ResolveConflictsCommand = new DelegateCommand(OnResolveConflicts);
        TeamServerSettingsCommand = new DelegateCommand(OnTeamServerSettings);
        m_pollTimer = new DispatcherTimer
        {
            Interval = POLL_INTERVAL
        };
        m_pollTimer.Tick += OnPollTimerTickEvent;
        m_workspace.PropertyChanged += OnWorkspacePropertyChangedEvent;
        Attach();
    }

    /// <summary>
    /// Requests a refresh of the sync state
    /// </summary>
    public void RequestRefresh()
    {
        if (m_disposed) return;
        _ = RefreshAsync();
    }

    /// <summary>
    /// Decides the sync state to show from the raw repository signals
    /// </summary>
    /// <param name="hasUpstream">Whether the branch tracks a remote branch</param>
    /// <param name="ahead">Commits not yet on the server</param>
    /// <param name="behind">Commits on the server not yet here</param>
    /// <param name="conflicts">Unresolved merge conflicts</param>
    /// <param name="unrecorded">Current changes not yet committed</param>
    /// <param name="hasRemote">Whether a team server is configured</param>
    /// <returns>The decided state</returns>
    public static ESyncState Decide(bool hasUpstream, int ahead, int behind, int conflicts, int unrecorded, bool hasRemote = true)
    {
        // Order sets priority: conflicts outrank everything, then incoming commits, then
        // uncommitted edits, then outgoing commits. For example, ahead 3, behind 1 and unrecorded
        // 2 gives ToGet. The upstream and remote flags only count once all four counts are zero.
        return conflicts > 0 ? ESyncState.Conflicts
             : behind > 0 ? ESyncState.ToGet
             : unrecorded > 0 ? ESyncState.ToRecord
             : ahead > 0 ? ESyncState.ToShare
             : hasUpstream ? ESyncState.InSync
             : hasRemote ? ESyncState.NoRemote
             : ESyncState.LocalOnly;
    }

    /// <summary>
    /// Describes a state with its counts in words
    /// </summary>
    /// <param name="state">The state to describe</param>
    /// <param name="ahead">Commits to share</param>
    /// <param name="behind">Commits to get</param>
    /// <param name="conflicts">Unresolved conflicts</param>
    /// <param name="unrecorded">Unrecorded changes</param>
    /// <returns>The wording for the state</returns>
    public static string Describe(ESyncState state, int ahead, int behind, int conflicts, int unrecorded)
    {
        var text = DescribeState(state, ahead, behind, conflicts, unrecorded);
        // user-facing wording leads with "Team server" so the chip reads as one coherent feature
        return text.Length > 0 ? "Team server: " + text : text;
    }

    /// <summary>
    /// Describes the sync <paramref name="state"/> in plain words
    /// </summary>
    /// <param name="state">The sync state</param>
    /// <param name="ahead">Commits ahead of the team</param>
    /// <param name="behind">Commits the team has that are missing locally</param>
    /// <param name="conflicts">Unresolved conflicts</param>
    /// <param name="unrecorded">Changes not yet recorded as a revision</param>
    /// <returns>The state's wording</returns>
    private static string DescribeState(ESyncState state, int ahead, int behind, int conflicts, int unrecorded) => state switch
    {
        ESyncState.Conflicts => $"Action needed: {conflicts} decision{Plural(conflicts)}",
        ESyncState.ToGet => "Team updates available",
        ESyncState.ToRecord => $"{unrecorded} change{Plural(unrecorded)} not yet recorded",
        ESyncState.ToShare => $"{ahead} change{Plural(ahead)} to share",
        ESyncState.InSync => "All changes recorded & shared",
        ESyncState.LocalOnly => "Local only — history protected on this computer",
        ESyncState.NoRemote => "Not connected to a team server",
        _ => string.Empty,
    };

    /// <summary>
    /// Disposes the view model
    /// </summary>
    /// <param name="disposing">Whether it is from <see cref="IDisposable.Dispose"/> method</param>
    protected override void Dispose(bool disposing)
    {
        // The flag is set before the disposing check so that pending async continuations see it
        // either way.
        m_disposed = true;
        if (disposing)
        {
            m_workspace.PropertyChanged -= OnWorkspacePropertyChangedEvent;
            m_pollTimer.Tick -= OnPollTimerTickEvent;
            // The timer is stopped here so the dispatcher does not keep firing it after this view
            // model is gone.
            m_pollTimer.Stop();
            DetachRepository();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Description of <see cref="WorkspaceVM.PropertyChanged"/>
    /// </summary>
    /// <param name="sender">See <see cref="WorkspaceVM.PropertyChanged"/></param>
    /// <param name="e">Event parameters containing the name of the property that has changed</param>
    [UsedImplicitly]
    private void OnWorkspacePropertyChangedEvent([UsedImplicitly] object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(WorkspaceVM.CurrentProject)) Attach();
    }

    /// <summary>
    /// Description of <see cref="SyncDialogVM.PropertyChanged"/>
    /// </summary>
    /// <param name="sender">See <see cref="SyncDialogVM.PropertyChanged"/></param>
    /// <param name="e">Event parameters containing the name of the property that has changed</param>
    [UsedImplicitly]
    private void OnSyncPropertyChangedEvent([UsedImplicitly] object sender, PropertyChangedEventArgs e)
    {
        // Events from a dialog that has since been replaced are ignored, because they describe a
        // different repository.
        if (sender is not SyncDialogVM sync || !ReferenceEquals(sync, Sync)) return;
        switch (e.PropertyName)
        {
            case nameof(SyncDialogVM.IsBusy):
                IsBusy = sync.IsBusy;
                // The re-probe waits until the sync operation finishes, so the chip never shows a
                // half-done state.
                if (!sync.IsBusy) _ = RefreshAsync();
                break;
            case nameof(SyncDialogVM.HasConflicts):
            case nameof(SyncDialogVM.Status):
                // a sync operation changed remote/conflict state — re-probe once it settles
                if (!sync.IsBusy) _ = RefreshAsync();
                break;
        }
    }

    /// <summary>
    /// Description of <see cref="DispatcherTimer.Tick"/>
    /// </summary>
    /// <param name="sender">See <see cref="DispatcherTimer.Tick"/></param>
    /// <param name="e">Event parameters</param>
    [UsedImplicitly]
    private void OnPollTimerTickEvent([UsedImplicitly] object? sender, [UsedImplicitly] EventArgs e)
    {
        // The timer stops itself if it fires after dispose or detach. Another attach restarts it.
        if (m_disposed || m_repoPath is null)
        {
            m_pollTimer.Stop();
            return;
        }
        // The tick is skipped while a sync operation runs; the end of that operation triggers a
        // refresh anyway.
        if (IsBusy) return;
        _ = RefreshAsync();
    }

    /// <summary>
    /// Handles the popup being opened, re-probe for the latest sync state
    /// </summary>
    private void OnIsPopupOpenChanged()
    {
        if (IsPopupOpen) _ = RefreshAsync();
    }

    /// <summary>
    /// Description of <see cref="ResolveConflictsCommand"/>
    /// </summary>
    private void OnResolveConflicts()
    {
        // The popup closes before the action runs so it does not stay open over the dialog that
        // follows.
        IsPopupOpen = false;
        Sync?.ResolveConflictsCommand.Execute(null);
    }

    /// <summary>
    /// Description of <see cref="TeamServerSettingsCommand"/>
    /// </summary>
    private void OnTeamServerSettings()
    {
        IsPopupOpen = false;
        m_workspace.SyncCommand.Execute(null);
    }

    /// <summary>
    /// Attaches to the current project's revision repository
    /// </summary>
    private void Attach() => _ = AttachAsync();

    /// <summary>
    /// Attaches the SyncStatusVM to the project's revision repository, probing for the latest sync state
    /// </summary>
    /// <returns>Task result</returns>
    private async Task AttachAsync()
    {
        // The old repository is released first, so the poll timer and old dialog events cannot
        // refresh against the previous project while discovery runs.
        DetachRepository();
        // guards that the last repository discovery off disk is current
        var generation = ++m_attachGeneration;
        var containerPath = m_workspace.CurrentProject?.ContainerFullPath;
        // no project, no revision repository to sync against
        if (string.IsNullOrEmpty(containerPath))
        {
            GoHidden();
            return;
        }
        string? repoPath;
        try
        {
            // The disk search runs on the thread pool so the UI thread is not blocked. The
            // explicit Func cast picks the Task.Run overload that returns a nullable string.
            repoPath = await Task.Run((Func<string?>)(() => m_git.DiscoverRepositoryRoot(containerPath)));
        }
        catch
        {
            // Any discovery failure hides the chip rather than leaving it showing the previous
            // project's state.
            GoHidden();
            return;
        }
        // superseded attach or disposed view model, drop result
        if (m_disposed || generation != m_attachGeneration) return;
        // project changed while discovery ran, drop result
        if (!Equals(containerPath, m_workspace.CurrentProject?.ContainerFullPath)) return;
        // no revision repository on disk
        if (repoPath is null)
        {
            GoHidden();
            return;
        }
        // The repository path is set before the dialog and timer start, because RefreshAsync and
        // the tick handler both stop when it is null.
        m_repoPath = repoPath;
        var sync = new SyncDialogVM(repoPath)
        {
            // reload the tree once a sync moves on-disk files without touching the project model
            FilesOnDiskChanged = () => m_workspace.ReloadCurrentProject()
        };
        // The handler is attached before Sync is published, so no busy or status change from the
        // new dialog is missed.
        sync.PropertyChanged += OnSyncPropertyChangedEvent;
        Sync = sync;
        m_pollTimer.Start();
        // The first probe runs right away rather than waiting a full poll interval.
        await RefreshAsync();
    }

    /// <summary>
    /// Detaches the SyncStatusVM from the project's revision repository
    /// </summary>
    private void DetachRepository()
    {
        m_pollTimer.Stop();
        m_repoPath = null;
        var sync = Sync;
        // The handler is removed before the reference is dropped, so an old dialog cannot keep
        // driving this chip.
        if (sync is not null) sync.PropertyChanged -= OnSyncPropertyChangedEvent;
        Sync = null;
        IsBusy = false;
        HasConflicts = false;
        IsPopupOpen = false;
    }

    /// <summary>
    /// Goes hidden
    /// </summary>
    private void GoHidden()
    {
        State = ESyncState.Hidden;
        StateText = string.Empty;
        DetailText = string.Empty;
        ToolTipText = string.Empty;
    }

    /// <summary>
    /// Refreshes sync status, off the UI thread
    /// </summary>
    /// <returns>Task result</returns>
    private async Task RefreshAsync()
    {
        // A disposed view model never probes again, so a late timer tick or property event after
        // Dispose does nothing.
        if (m_disposed) return;
        // a refresh already in flight absorbs this request, re-probes once so the latest state wins
        if (m_refreshing)
        {
            m_refreshPending = true;
            return;
        }
        m_refreshing = true;
        try
        {
            do
            {
                // This is cleared before reading the path, so a request that arrives during the
                // await below is not lost and triggers another pass.
                m_refreshPending = false;
                var repoPath = m_repoPath;
                // The loop reads the path again on every pass, so a detach between passes ends the
                // loop instead of probing a stale repository.
                if (repoPath is null) return;
                // four independent repository reads in one thread-pool probe
                var probe = await Task.Run(() => Probe(repoPath));
                // detached or superseded while probing
                if (m_disposed || !Equals(repoPath, m_repoPath)) return;
                // A null probe leaves the last shown state in place rather than blanking the chip.
                if (probe is not null) Apply(probe);
            } while (m_refreshPending);
        }
        finally
        {
            // This is reset in finally so an early return or exception never leaves refreshes
            // blocked for good.
            m_refreshing = false;
        }
    }

    /// <summary>
    /// Reads the repository signals off the UI thread
    /// </summary>
    /// <param name="repoPath">The repository to probe</param>
    /// <returns>The probed repository state, or null when the repository vanished mid-probe</returns>
    private SyncProbe? Probe(string repoPath)
    {
        try
        {
            // Any of these reads can throw if the repository is removed or locked. The catch below
            // turns that into a null result.
            var divergence = m_sync.GetStatus(repoPath);
            var hasRemote = m_remote.GetRemotes(repoPath).Count > 0;
            var conflicts = m_sync.GetConflictedPaths(repoPath).Count;
            var unrecorded = m_status.GetPendingChanges(repoPath).Count;
            return new SyncProbe(
                divergence.HasUpstream,
                divergence.Upstream,
                divergence.Ahead,
                divergence.Behind,
                conflicts,
                unrecorded,
                hasRemote);
        }
        catch
        {
            // repository vanished mid-read
            return null;
        }
    }

    /// <summary>
    /// Applies a probed repository state to the chip
    /// </summary>
    /// <param name="probe">The probed repository state</param>
    private void Apply(SyncProbe probe)
    {
        var state = Decide(probe.HasUpstream, probe.Ahead, probe.Behind, probe.Conflicts, probe.Unrecorded, probe.HasRemote);
        State = state;
        StateText = Describe(state, probe.Ahead, probe.Behind, probe.Conflicts, probe.Unrecorded);
        HasConflicts = probe.Conflicts > 0;
        // plain-words detail line; tracking branches stay out of the casual view
        DetailText = probe.Conflicts > 0
            ? $"{probe.Conflicts} file{Plural(probe.Conflicts)} changed both here and on the server — pick what to keep."
            : state == ESyncState.ToRecord
                ? $"{probe.Unrecorded} file{Plural(probe.Unrecorded)} changed on disk — see Changes in the Versions panel."
                : state == ESyncState.LocalOnly
                    ? "Revisions stay on this computer. Set up a team server whenever you want to share them."
                    : probe.HasUpstream
                        ? $"Tracking {probe.Upstream}  ·  {probe.Ahead} to share, {probe.Behind} to get."
                        : "No team branch is tracked yet — Share to publish this branch.";
        // The tooltip always joins both lines with a newline, even when one of them is empty.
        ToolTipText = StateText + "\n" + DetailText;
    }

    /// <summary>
    /// Gets <paramref name="count"/> properly pluralized
    /// </summary>
    /// <param name="count">The count</param>
    /// <returns>"s" if <paramref name="count"/> is not 1, empty string otherwise</returns>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "MA0076:Do not use implicit culture-sensitive ToString in interpolated strings", Justification = "Not relevant, it's English")]
    private static string Plural(int count) => count == 1 ? string.Empty : "s";

    /// <summary>
    /// Holds the signals about our repository at some probe
    /// </summary>
    /// <param name="HasUpstream">Repository is tracking a remote one</param>
    /// <param name="Upstream">Remote repository the current one is tracking, if it is</param>
    /// <param name="Ahead">How many commits the current repository is ahead of the remote one</param>
    /// <param name="Behind">How many commits the current repository is behind of the remote one</param>
    /// <param name="Conflicts">How many conflicts</param>
    /// <param name="Unrecorded">How many changes are not yet recorded</param>
    /// <param name="HasRemote">Whether a remote is configured for this repository</param>
    private sealed record SyncProbe(
        bool HasUpstream,
        string? Upstream,
        int Ahead,
        int Behind,
        int Conflicts,
        int Unrecorded,
        bool HasRemote);
}
