/*
 * Supplies the view models behind an AI chat pane. ChatMessageVM holds one chat turn and raises
 * change notifications for its text, usage and streaming state. It also re-raises its Has* flags
 * whenever its generated-file, proposal or file-change collections change. ChatUiActions takes the
 * model's ui_action tool call (an action and a target), runs it against the workspace on the UI
 * thread and reports every outcome as a plain string. GeneratedFileVM formats a generated file's
 * size and icon for display. FileChangeVM runs the approve or discard card for a pending file
 * change: it applies the change off the UI thread and then marks the card resolved whether the
 * apply succeeded or failed.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using PelteRa.Assessment.Orchestration.Providers;
using PelteRa.Models.Common.Documents;
using PelteRa.Models.Projects;
using PelteRa.ViewModels.Services.Documents;
using PelteRa.ViewModels.Services.Ui;
using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.Services;
using Utilities.DotNet.WPF.Commands;
using static System.String;

namespace PelteRa.ViewModels.Dialogs.AI;

/// <summary>
/// Pairs a relative path with a full path. ToString returns only the relative part, so any display
/// that falls back to ToString shows the short form.
/// </summary>
public sealed record FileRef(string Relative, string Full)
{
    public override string ToString() => Relative;
}

/// <summary>
/// A single chat turn displayed in the AI pane.
/// </summary>
public class ChatMessageVM : INotifyPropertyChanged
{
    private string m_text = string.Empty;
    private string? m_usageText;
    private bool m_isStreaming;

    public event PropertyChangedEventHandler? PropertyChanged;

    #region Public properties

    /// <summary>
    /// The visible text of this turn. Assistant turns start empty and fill in while streaming.
    /// </summary>
    public string Text
    {
        get => m_text;
        set
        {
            // Returning early on equal values avoids raising PropertyChanged for assignments that
            // change nothing, such as repeated streaming updates with the same text.
            if (m_text == value)
                return;

            m_text = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Text)));
        }
    }

    public bool IsFromUser
    {
        get;
        set;
    }

    /// <summary>
    /// The message text as actually sent to the provider (user turns only).
    /// </summary>
    public string? SentText
    {
        get;
        set;
    }

    /// <summary>
    /// The file attachments actually sent with this turn (user turns only).
    /// </summary>
    public List<ChatAttachment>? SentAttachments
    {
        get;
        set;
    }

    public string? UsageText
    {
        get => m_usageText;
        set
        {
            if (m_usageText == value)
                return;

            m_usageText = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UsageText)));
            // HasUsage is derived from UsageText, so it is re-announced here; bindings to it would
            // otherwise never refresh.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasUsage)));
        }
    }

    public bool HasUsage => !IsNullOrEmpty(UsageText);

    public bool IsStreaming
    {
        get => m_isStreaming;
        set
        {
            if (m_isStreaming == value)
                return;

            m_isStreaming = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsStreaming)));
        }
    }

    public DateTime Timestamp
    {
        get;
        set;
    }

    /// <summary>
    /// Formats in 24-hour hours and minutes, so 14:05 stays "14:05" rather than "2:05 PM".
    /// </summary>
    public string FormattedTime => Timestamp.ToString("HH:mm");

    public ObservableCollection<GeneratedFileVM> GeneratedFiles { get; } = new ();

    public bool HasGeneratedFiles 
        => GeneratedFiles.Count > 0;

    public ICommand? SaveAsCommand
    {
        get;
        set;
    }

    /// <summary>
    /// Review cards for requirement update proposals from this turn.
    /// </summary>
    public ObservableCollection<ProposalVM> Proposals { get; } = new ();

    public bool HasProposals
        => Proposals.Count > 0;

    /// <summary>
    /// Review cards for pending file changes proposed in this turn.
    /// </summary>
    public ObservableCollection<FileChangeVM> FileChanges { get; } = new ();

    public bool HasFileChanges
        => FileChanges.Count > 0;

    /// <summary>
    /// Each collection handler fires on any add, remove, replace or clear, so the matching Has*
    /// flag is re-evaluated from the current Count every time.
    /// </summary>
    public ChatMessageVM()
    {
        GeneratedFiles.CollectionChanged += (_, _) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasGeneratedFiles)));
        Proposals.CollectionChanged += (_, _) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasProposals)));
        FileChanges.CollectionChanged += (_, _) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasFileChanges)));
    }

    #endregion
}

/// <summary>
/// The AI pane's view of Work Area actions, exposed to the model as the tool
/// <c>ui_action</c>: highlight or invoke menu entries, show / hide panes, open project documents
/// and open the configuration, PDF export and license dialogs.
/// </summary>
public sealed partial class ChatUiActions
{
    #region Fields

    public const string TOOL_NAME = "ui_action";

    /// <summary>
    /// JSON schema for the tool arguments: only "action" is required, and "target" may be omitted
    /// for the dialog actions.
    /// </summary>
    public const string TOOL_SCHEMA =
        "{ \"type\": \"object\", \"properties\": { " +
            "\"action\": { \"type\": \"string\", " +
                "\"enum\": [ \"highlight_menu\", \"invoke_menu\", \"show_pane\", \"hide_pane\", " +
                "\"open_document\", \"open_configuration\", \"export_pdf\", \"open_license_management\" ] }, " +
            "\"target\": { \"type\": \"string\", " +
                "\"description\": \"Menu path, pane name or document path; omit for dialog actions.\" } " +
        "}, \"required\": [ \"action\" ] }";

    public const string TOOL_DESCRIPTION =
        "Perform a user-interface action in the application. Actions: " +
        "'highlight_menu' (target: a path from the menu catalog, e.g. 'File > Open Project' — briefly spotlights " +
        "the entry so the user sees where it lives; works for every entry), 'invoke_menu' (target: a catalog path " +
        "— clicks the entry for the user; entries marked [highlight only] or [disabled right now] are refused), " +
        "'show_pane' / 'hide_pane' (target: project | errors | todo | traceability | versions), 'open_document' " +
        "(target: project-relative path or file name of a project document), 'open_configuration' (configuration " +
        "dialog of the active document), 'export_pdf' (PDF export dialog of the active document), " +
        "'open_license_management' (the license dialog). Destructive entries and every Assessment or AI function " +
        "cannot be invoked: highlight them and explain the manual steps instead.";

    private readonly WorkspaceVM m_workspace;

    public ChatUiActions(
        WorkspaceVM workspace)
    {
        m_workspace = workspace;
    }

    /// <summary>
    /// Resolved fresh on every access. Any exception from the service lookup becomes null, so the
    /// menu cases return "not available" instead of failing.
    /// </summary>
    private static IMenuDirectory? MenuDirectory
    {
        get
        {
            try
            {
                return ServiceProvider.GetGlobalService<IMenuDirectory>();
            }
            catch
            {
                return null;
            }
        }
    }

    #endregion

    #region Public methods

    /// <summary>
    /// Executes a UI action, returning a short observation telling the model what happened.
    /// Tool failures are returned as strings, never thrown.
    /// </summary>
    public string Execute(
        string action,
        string target)
    {
        try
        {
            // Normalises the action to trimmed lower case and the target to a trimmed string, with
            // null becoming empty, before moving to the UI thread. Any exception reaching this
            // call comes back to the model as a message.
            return OnUiThread(() => ExecuteCore(action.Trim().ToLowerInvariant(), target?.Trim() ?? string.Empty));
        }
        catch (Exception ex)
        {
            return $"The action failed: {ex.Message}";
        }
    }

    #endregion

    #region Private/Protected
    private string ExecuteCore(string action, string target)
    {
        // The action arrives already lower-cased, so "Show_Pane" matches "show_pane". Unrecognised
        // actions echo the list of valid ones back to the model.
        switch (action)
        {
            case "highlight_menu":
            {
                var directory = MenuDirectory;
                if (directory == null)
                    return "The menu directory is not available.";

                return directory.HighlightMenuItem(target);
            }

            case "invoke_menu":
            {
                var directory = MenuDirectory;
                if (directory == null)
                    return "The menu directory is not available.";

                return directory.InvokeMenuItem(target);
            }

            case "show_pane":
            case "hide_pane":
                // Both pane actions share one method; the bool comes from which case label
                // matched.
                return SetPaneVisible(target, action == "show_pane");

            case "open_document":
                return OpenDocument(target);

            case "open_configuration":
            {
                // CanExecute is checked first so that an unavailable command yields an explanation
                // for the model instead of a silent no-op.
                if (!m_workspace.OpenConfigurationCommand.CanExecute(null))
                    return "The configuration dialog needs a structured document to be active in the Work Area.";

                m_workspace.OpenConfigurationCommand.Execute(null);
                return "Opened the configuration dialog of the active document.";
            }

            case "export_pdf":
            {
                if (!m_workspace.ExportAsPdfCommand.CanExecute(null))
                    return "PDF export needs an exportable document to be active in the Work Area.";

                m_workspace.ExportAsPdfCommand.Execute(null);
                return "Opened the PDF export dialog for the active document.";
            }

            case "open_license_management":
                m_workspace.OpenLicenseManagementCommand.Execute(null);
                return "Opened the License Management dialog.";

            default:
                return $"Unknown action '{action}'. Available: highlight_menu, invoke_menu, show_pane, hide_pane, open_document, open_configuration, export_pdf, open_license_management.";
        }
    }

    private string SetPaneVisible(string target, bool visible)
    {
        // The object cast gives the switch arms a common type. "errors", "error list" and
        // "errorlist" are aliases for the same pane, and matching ignores case.
        var tool = target.ToLowerInvariant() switch
        {
            "project" => (object)m_workspace.ProjectTool,
            "errors" or "error list" or "errorlist" => m_workspace.ErrorsTool,
            "todo" => m_workspace.TodoTool,
            "traceability" => m_workspace.TraceabilityTool,
            "versions" => m_workspace.VersionsTool,
            _ => null
        };
        if (tool == null)
            return $"Unknown pane '{target}'. Available panes: project, errors, todo, traceability, versions.";

        // The panes are handled as object, so IsVisible is found by name through reflection. A
        // pane without a public IsVisible property gets a message here. A property without a
        // setter throws inside SetValue, and Execute turns that into a failure string.
        var property = tool.GetType().GetProperty("IsVisible");
        if (property == null)
            return $"The pane '{target}' cannot be toggled.";

        property.SetValue(tool, visible);
        // Echoes the target as the caller wrote it, e.g. show_pane with "Errors" gives "Opened the
        // Errors pane."
        return $"{(visible ? "Opened" : "Closed")} the {target} pane.";
    }

    /// <summary>
    /// Opens a project document in the Work Area, matched by project-relative path or file name.
    /// </summary>
    private string OpenDocument(
        string target)
    {
        var project = m_workspace.CurrentProject;
        if (project == null)
            return "No project is open.";

        if (target.Length == 0)
            return "Provide the document's project-relative path or file name.";

        // Unifies separators and strips leading and trailing slashes, so "\Docs\Spec" becomes
        // "Docs/Spec" before matching.
        var wanted = target.Replace('\\', '/').Trim('/');
        var matches = new List<IFile>();

        // Recursive depth-first walk. An item is tested as a file and is also descended into if it
        // is a container, so every nested level is searched.
        void Walk(IProjectItemContainer container)
        {
            foreach (var item in container.Items)
            {
                if (item is IFile file)
                {
                    // Falls back to the bare name when a file has no project-relative path.
                    var relative = (file.ProjectRelativePath ?? file.Name).Replace('\\', '/');
                    // The case-insensitive suffix test means "spec" matches both "docs/spec" and
                    // "docs/myspec". An exact file-name match is accepted as well, and the
                    // ambiguity check below catches multiple hits.
                    if (relative.EndsWith(wanted, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(file.Name, wanted, StringComparison.OrdinalIgnoreCase))
                    {
                        matches.Add(file);
                    }
                }

                if (item is IProjectItemContainer folder)
                    Walk(folder);
            }
        }

        Walk(project);

        if (matches.Count == 0)
            return $"No project document matches '{target}'.";

        if (matches.Count > 1)
            return $"'{target}' is ambiguous: {string.Join(", ", matches.Take(5).Select(f => f.ProjectRelativePath))}.";

        // A file whose Document is not an IDocument is reported rather than opened.
        if (matches[0].Document is not IDocument document)
            return $"'{matches[0].Name}' cannot be opened as a document.";

        m_workspace.OpenDocument(document);
        return $"Opened '{matches[0].Name}' in the Work Area.";
    }

    /// <summary>
    /// Runs the function directly when there is no application dispatcher or the caller is already
    /// on the UI thread. Otherwise it uses the synchronous Dispatcher.Invoke, blocking the caller
    /// until the UI thread returns the result.
    /// </summary>
    private static T OnUiThread<T>(
        Func<T> action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
            return action();

        return dispatcher.Invoke(action);
    }

    #endregion
}

/// <summary>
/// One generated file displayed in a chat message.
/// </summary>
public sealed class GeneratedFileVM
{
    #region Public properties

    public string FileName { get; set; } = string.Empty;

    public string Content { get; set; } = string.Empty;

    public long SizeBytes { get; set; }

    /// <summary>
    /// The threshold is 10 × 1024 × 1024 = 10,485,760 bytes; a file of exactly that size is not too
    /// large.
    /// </summary>
    public bool IsTooLarge => SizeBytes > 10L * 1024 * 1024;

    public string SizeDisplay => FormatBytes(SizeBytes);

    public string IconGlyph => GetIconForExtension(Path.GetExtension(FileName));

    public ICommand? SaveCommand { get; set; }

    public ICommand? ApplyCommand { get; set; }

    public string ApplyButtonText { get; set; } = string.Empty;

    /// <summary>
    /// The apply button is shown only when an ApplyCommand has been assigned.
    /// </summary>
    public bool HasApply => ApplyCommand != null;

    #endregion

    #region Private/Protected

    /// <summary>
    /// Uses binary units with one decimal: 512 gives "512 B", 1536 gives "1.5 KB" and 5,242,880
    /// gives "5.0 MB". The decimal separator follows the current culture.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
            return $"{bytes} B";

        if (bytes < 1024 * 1024)
            return $"{bytes / 1024.0:F1} KB";

        return $"{bytes / (1024.0 * 1024.0):F1} MB";
    }

    /// <summary>
    /// Path.GetExtension includes the leading dot and the comparison lower-cases it, so "Main.CS"
    /// maps like ".cs". Names with no extension, or with an unlisted one, get the generic document
    /// glyph.
    /// </summary>
    private static string GetIconForExtension(string ext)
    {
        if (string.IsNullOrEmpty(ext))
            return "📄";

        return ext.ToLowerInvariant() switch
        {
            ".cs" => "📜",
            ".py" => "🐍",
            ".js" or ".ts" => "📜",
            ".json" => "📊",
            ".xml" => "📋",
            ".html" or ".htm" => "🌐",
            ".css" => "🎨",
            ".sql" => "🗄️",
            ".md" => "📝",
            ".txt" => "📄",
            ".yaml" or ".yml" => "⚙️",
            ".sh" or ".cmd" or ".bat" or ".ps1" => "⚡",
            ".cpp" or ".c" or ".h" => "⚙️",
            ".java" => "☕",
            ".go" => "🔷",
            ".rs" => "🦀",
            ".php" => "🐘",
            ".rb" => "💎",
            ".swift" => "🦅",
            _ => "📄"
        };
    }

    #endregion
}

/// <summary>
/// The review card for one pending file change: displays the diff preview
/// and Create / Reject buttons.
/// Nothing is written until Create is clicked.
/// </summary>
public sealed class FileChangeVM : INotifyPropertyChanged
{
    private readonly PendingFileChange m_change;
    /// <summary>
    /// Optional callback, invoked only after the apply function returns without throwing.
    /// </summary>
    private readonly Action? m_afterApply;
    private bool m_isResolved;
    private bool m_isApplying;

    public FileChangeVM(
        PendingFileChange change,
        Action? afterApply = null)
    {
        m_change = change;
        m_afterApply = afterApply;
        // Both buttons are disabled once the card is resolved or while an apply is running. The
        // IsResolved and IsApplying setters raise CanExecuteChanged so the buttons re-query.
        ApproveCommand = new DelegateCommand(OnApprove, () => !IsResolved && !IsApplying);
        DiscardCommand = new DelegateCommand(OnDiscard, () => !IsResolved && !IsApplying);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    #region Public properties

    public string RelativePath => m_change.RelativePath;

    public string Action => m_change.Action;

    public string BeforePreview => m_change.BeforePreview;

    public string AfterPreview => m_change.AfterPreview;

    public string StatusText
    {
        get => m_statusText;
        private set
        {
            if (m_statusText == value)
                return;

            m_statusText = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusText)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsStatusVisible)));
        }
    }

    private string m_statusText = string.Empty;

    public bool IsStatusVisible => !IsNullOrEmpty(StatusText);

    public bool IsResolved
    {
        get => m_isResolved;
        private set
        {
            if (m_isResolved == value)
                return;

            m_isResolved = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsResolved)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPending)));
            (ApproveCommand as DelegateCommand)?.RaiseCanExecuteChanged();
            (DiscardCommand as DelegateCommand)?.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// True only while the card awaits a decision: not yet resolved and not in the middle of
    /// applying.
    /// </summary>
    public bool IsPending => !IsResolved && !IsApplying;

    public bool IsApplying
    {
        get => m_isApplying;
        private set
        {
            if (m_isApplying == value)
                return;

            m_isApplying = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsApplying)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPending)));
            (ApproveCommand as DelegateCommand)?.RaiseCanExecuteChanged();
            (DiscardCommand as DelegateCommand)?.RaiseCanExecuteChanged();
        }
    }

    public ICommand ApproveCommand { get; }

    public ICommand DiscardCommand { get; }

    #endregion

    #region Private/Protected

    /// <summary>
    /// async void, so every exception must be caught inside; the try/catch does that. The guard
    /// repeats the command's CanExecute check in case the method is called directly.
    /// </summary>
    private async void OnApprove()
    {
        if (IsResolved || IsApplying)
            return;

        IsApplying = true;
        try
        {
            // ApplyFn runs on the thread pool so file I/O does not block the UI. The await resumes
            // on the captured context, so the property setters below run there.
            var detail = await Task.Run(m_change.ApplyFn);
            // The detail string is whatever the apply function returned.
            StatusText = $"✓ {detail} (backup kept in .ai-backups)";
            m_afterApply?.Invoke();
        }
        catch (Exception ex)
        {
            // Any exception from the apply function or from the after-apply callback is shown on
            // the card instead of propagating.
            StatusText = $"✗ Could not apply: {ex.Message}";
        }
        finally
        {
            // Applying is cleared before the card is resolved. Because this runs in finally, a
            // failed apply also resolves the card and cannot be retried from it.
            IsApplying = false;
            IsResolved = true;
        }
    }

    /// <summary>
    /// Discarding writes nothing; it only records the decision and disables both buttons.
    /// </summary>
    private void OnDiscard()
    {
        if (IsResolved)
            return;

        StatusText = "Discarded — nothing was written.";
        IsResolved = true;
    }

    #endregion
}
