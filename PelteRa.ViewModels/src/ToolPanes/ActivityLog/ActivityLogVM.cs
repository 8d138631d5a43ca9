using System.Linq;
using System.Collections.Generic;
using Utilities.DotNet.WPF.Commands;
using Utilities.DotNet.Collections.Observables;
using PelteRa.Models.Projects;
using PelteRa.Services.Git;
using PelteRa.Assessment.Core.Versioning;
using PelteRa.Services.Governance;
using AuditNarrator = PelteRa.ViewModels.Services.Versioning.AuditNarrator;
using System;
using System.Windows;
using System.Windows.Input;
using Utilities.DotNet.Services;

namespace PelteRa.ViewModels.ToolPanes.ActivityLog;

/// <summary>
/// ViewModel for the Activity Log tool pane. Loads and displays audit-trail entries (date, user, action, object,
/// description, commit ID, evidence, directory). Supports filtering by date range, author, document, directory,
/// change type, baseline, and references, and export to CSV.
/// </summary>
public sealed class ActivityLogVM : ToolPaneVM
{
    public override string Title => "Activity log";
    public override string ContentId => "ActivityLog";

    /// <summary>
    /// The current set of loaded activity log entries (suitable for binding to a grid/list view).
    /// </summary>
    public ObservableCollection<ActivityLogEntryVM> Entries { get; } = [];

    /// <summary>
    /// Gets the number of activity log entries.
    /// </summary>
    public int EntryCount => Entries.Count;

    public bool IsLoading
    {
        get => isLoading;
        private set
        {
            if (isLoading == value) return;
            isLoading = value;
            OnPropertyChanged();
        }
    }

    private bool isLoading;

    /// <summary>
    /// Whether the project's version history verifies as intact. Until the verification has run (the first refresh), the
    /// pane stays neutral rather than implying an attack where there is really just nothing loaded yet.
    /// </summary>
    public bool ChainOk
    {
        get => chainOk;
        private set
        {
            if (chainOk == value) return;
            chainOk = value;
            OnPropertyChanged();
        }
    }
    /// <summary>
    /// Starts true so an unloaded pane reads as intact rather than broken.
    /// </summary>
    private bool chainOk = true;

    /// <summary>The one-line answer to the engineer's real question: is the version history intact?</summary>
    public string ChainHeadline
    {
        get => chainHeadline;
        private set
        {
            if (string.Equals(chainHeadline, value, StringComparison.Ordinal)) return;
            chainHeadline = value;
            OnPropertyChanged();
        }
    }
    /// <summary>
    /// Initial banner text matches the empty, intact state that OnRefresh also sets when no project
    /// is open.
    /// </summary>
    private string chainHeadline = AuditNarrator.ChainHeadline(entryCount: 0, chainOk: true);

    /// <summary>The longer explanation shown beneath <see cref="ChainHeadline"/>.</summary>
    public string ChainStatusText
    {
        get => chainStatusText;
        private set
        {
            if (string.Equals(chainStatusText, value, StringComparison.Ordinal)) return;
            chainStatusText = value;
            OnPropertyChanged();
        }
    }
    private string chainStatusText = AuditNarrator.DescribeChain(entryCount: 0, chainOk: true, brokenAtSeq: null);

    #region Filter Properties

    public DateTime? FilterDateFrom
    {
        get => filterDateFrom;
        set { if (filterDateFrom == value) return; filterDateFrom = value; OnPropertyChanged(); }
    }
    private DateTime? filterDateFrom;

    public DateTime? FilterDateTo
    {
        get => filterDateTo;
        set { if (filterDateTo == value) return; filterDateTo = value; OnPropertyChanged(); }
    }
    private DateTime? filterDateTo;

    public string? FilterAuthor
    {
        get => filterAuthor;
        set { if (filterAuthor == value) return; filterAuthor = value; OnPropertyChanged(); }
    }
    private string? filterAuthor;

    public string? FilterDocument
    {
        get => filterDocument;
        set { if (filterDocument == value) return; filterDocument = value; OnPropertyChanged(); }
    }
    private string? filterDocument;

    public string? FilterDirectory
    {
        get => filterDirectory;
        set { if (filterDirectory == value) return; filterDirectory = value; OnPropertyChanged(); }
    }
    private string? filterDirectory;

    public string? FilterChangeType
    {
        get => filterChangeType;
        set { if (filterChangeType == value) return; filterChangeType = value; OnPropertyChanged(); }
    }
    private string? filterChangeType;

    public string? FilterBaseline
    {
        get => filterBaseline;
        set { if (filterBaseline == value) return; filterBaseline = value; OnPropertyChanged(); }
    }
    private string? filterBaseline;

    public string? FilterReference
    {
        get => filterReference;
        set { if (filterReference == value) return; filterReference = value; OnPropertyChanged(); }
    }
    private string? filterReference;

    #endregion

    #region Commands

    public ICommand RefreshCommand { get; }
    public ICommand ApplyFiltersCommand { get; }
    public ICommand ClearFiltersCommand { get; }
    public ICommand ExportCommand { get; }

    #endregion

    public ActivityLogVM(WorkspaceVM workspace) : base(workspace)
    {
        RefreshCommand = new DelegateCommand(() => OnRefresh());
        // Applying filters is just a reload, because filters are applied while the entries are
        // loaded, not to rows already shown.
        ApplyFiltersCommand = new DelegateCommand(() => OnRefresh());
        ClearFiltersCommand = new DelegateCommand(() => OnClearFilters());
        ExportCommand = new DelegateCommand(() => OnExport());
    }

    /// <summary>
    /// Public entry point to reload the log against the current project.
    /// </summary>
    public void Refresh() => OnRefresh();

    /// <summary>
    /// Opens the pane pre-filtered to the history of a single baselined document ("show this file's history" from a
    /// baseline row or an activity row). <paramref name="fileName"/> is the file's base name or any path suffix of it.
    /// </summary>
    public void ShowForFile(string fileName)
    {
        // Clears any earlier filters first so the file filter is the only one active; this
        // performs its own refresh before the final one.
        OnClearFilters();
        FilterDocument = fileName;
        IsVisible = true;
        IsActive = true;
        OnRefresh();
    }

    #region Command Handlers

    private void OnRefresh()
    {
        var project = Workspace.CurrentProject;
        if (project is null)
        {
            Entries.Clear();
            // With no project open, the banner is reset to the neutral state so an empty list is
            // not read as tampering.
            SetChainStatus(ok: true, AuditNarrator.ChainHeadline(0, true), AuditNarrator.DescribeChain(0, true, null));
            return;
        }

        var repositoryRoot = new GitService().DiscoverRepositoryRoot(project.ContainerFullPath) ?? string.Empty;
        // With no repository, nothing is loaded or verified, and the banner stays intact with an
        // explanatory message.
        if (string.IsNullOrEmpty(repositoryRoot)) { Entries.Clear(); SetChainStatus(true, "No activity log yet", "This project is not keeping records, so there is nothing to verify."); return; }

        try
        {
            IsLoading = true;
            var auditService = Utilities.DotNet.Services.ServiceProvider.GetGlobalService<IGitAuditLogService>();
            var filter = BuildFilter();
            // The filter is applied to the Git history here and to the audit-trail entries added
            // below.
            var gitEntries = auditService.GetAuditEntries(repositoryRoot, filter);

            Entries.Clear();
            foreach (var entry in gitEntries)
                Entries.Add(new ActivityLogEntryVM(entry));

            // A failure reading the trail is caught separately, so Git entries stay listed and the
            // banner shows the chain as broken instead of raising the error dialog.
            try
            {
                var trail = new ProjectAuditService().Load(repositoryRoot);
                foreach (var e in trail.Entries.Where(t => TrailEntryPasses(filter, t))) Entries.Add(new ActivityLogEntryVM(e));
                // brokenAtSeq is passed on so the description can point at where verification failed.
                var (intact, brokenAtSeq) = trail.Verify();
                var entryCount = trail.Entries.Count;
                SetChainStatus(intact, AuditNarrator.ChainHeadline(entryCount, intact), AuditNarrator.DescribeChain(entryCount, intact, brokenAtSeq));
            }
            catch (Exception) { SetChainStatus(false, "Chain broken", "The activity log is on disk but could not be read, so its chain could not be verified."); }
            
            // Git and trail entries are merged newest first by date; the list is rebuilt because
            // the collection has no in-place sort.
            var sorted = Entries.OrderByDescending(e => e.Date).ToList();
            Entries.Clear();
            foreach (var item in sorted)
                Entries.Add(item);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error loading activity log:\n{ex.Message}", "Activity log error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs even on error, so the loading indicator is always cleared.
            IsLoading = false;
        }
    }

    /// <summary>Update the chain-status banner.</summary>
    private void SetChainStatus(bool ok, string headline, string text)
    {
        ChainOk = ok;
        ChainHeadline = headline;
        ChainStatusText = text;
    }

    /// <summary>
    /// Builds a <see cref="GitAuditFilter"/> from the current filter property values.
    /// </summary>
    private GitAuditFilter BuildFilter()
    {
        var filter = new GitAuditFilter();

        if (FilterDateFrom.HasValue)
            filter.DateFrom = new DateTimeOffset(FilterDateFrom.Value);
        if (FilterDateTo.HasValue)
            filter.DateTo = new DateTimeOffset(FilterDateTo.Value.Date.AddDays(1).AddTicks(-1));
        if (!string.IsNullOrWhiteSpace(FilterAuthor))
            filter.Author = FilterAuthor.Trim();
        if (!string.IsNullOrWhiteSpace(FilterDocument))
            filter.Document = FilterDocument.Trim();
        if (!string.IsNullOrWhiteSpace(FilterDirectory))
            filter.Directory = FilterDirectory.Trim();
        if (!string.IsNullOrWhiteSpace(FilterChangeType)
                && Enum.TryParse<EChangeType>(FilterChangeType.Trim(), ignoreCase: true, out var changeType))
            filter.ChangeType = changeType;
        if (!string.IsNullOrWhiteSpace(FilterBaseline))
            filter.BaselineName = FilterBaseline.Trim();
        if (!string.IsNullOrWhiteSpace(FilterReference))
            filter.Reference = FilterReference.Trim();

        return filter;
    }

    /// <summary>
    /// Whether an audit-trail entry passes <paramref name="filter"/> as a Git entry would: date, author, document and
    /// reference are matched on its timestamp, actor, target and summary, and the directory on its target. A trail entry
    /// has no change type or baseline, so it never passes a filter on one of those.
    /// </summary>
    private static bool TrailEntryPasses(GitAuditFilter filter, AuditEntry entry) =>
        (!filter.DateFrom.HasValue || entry.TimestampUtc >= filter.DateFrom.Value)
        && (!filter.DateTo.HasValue || entry.TimestampUtc <= filter.DateTo.Value)
        && (string.IsNullOrEmpty(filter.Author) || entry.Actor.Contains(filter.Author, StringComparison.OrdinalIgnoreCase))
        && (string.IsNullOrEmpty(filter.Document) || entry.Target.Contains(filter.Document, StringComparison.OrdinalIgnoreCase))
        && (string.IsNullOrEmpty(filter.Reference) || entry.Summary.Contains(filter.Reference, StringComparison.OrdinalIgnoreCase))
        && (string.IsNullOrEmpty(filter.Directory) || entry.Target.Contains(filter.Directory, StringComparison.OrdinalIgnoreCase))
        && !filter.ChangeType.HasValue && string.IsNullOrEmpty(filter.BaselineName);

    /// <summary>
    /// Clears all filter fields and reloads the log.
    /// </summary>
    private void OnClearFilters()
    {
        FilterDateFrom = null;
        FilterDateTo = null;
        FilterAuthor = null;
        FilterDocument = null;
        FilterDirectory = null;
        FilterChangeType = null;
        FilterBaseline = null;
        FilterReference = null;
        OnRefresh();
    }

    /// <summary>
    /// Exports the currently loaded entries to a CSV file (REQ-SYS-DEF-011-4).
    /// </summary>
    private void OnExport()
    {
        if (Entries.Count == 0)
        {
            MessageBox.Show("There are no activity log entries to export.", "Export",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var headers = new[]
        {
            "Date", "User", "Action", "Object", "Description", "Commit", "Evidence", "Directory"
        };

        var rows = Entries.Select(e => (IReadOnlyList<string?>)
        [
            e.Date.ToString("yyyy-MM-dd HH:mm:ss"),
            e.User,
            e.Action,
            e.Object,
            e.Description,
            e.CommitId,
            e.Evidence,
            e.Directory
        ]);

        PelteRa.ViewModels.Services.Export.CsvExport.Save("activity-log.csv", headers, rows);
    }

    #endregion
}
