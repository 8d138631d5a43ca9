/*
 * Runs the AI chat pane. It collects the user's text and file attachments and sends each message
 * down one of three paths: the maintenance tool-calling session, the assessment tool's iteration
 * session, or an ordinary chat completion that streams into its bubble. Each reply becomes a chat
 * bubble that can carry document proposals, approval cards for file changes, and saveable code
 * snippets. OnSendMessage is the hub of a turn: it owns the turn's CancellationTokenSource and the
 * IsProcessing flag that blocks a second send. Ordinary turns reload provider settings on every
 * send, while the maintenance session keeps the provider it was built with until the project
 * changes. Mode switches are posted as assistant messages, and NonConversational keeps those
 * messages out of what the model receives.
 */
using System;
using Utilities.DotNet.Collections.Observables;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

using Utilities.DotNet.WPF.Commands;
using PelteRa.ViewModels.Services.Settings;
using PelteRa.ViewModels.Services.Ui;

using PelteRa.Assessment.Core;
using PelteRa.Assessment.Core.Documents;
using PelteRa.Assessment.Orchestration;
using PelteRa.Assessment.Orchestration.Providers;
using PelteRa.Assessment.Orchestration.Tools;
using PelteRa.Assessment.Parsers;
using PelteRa.Export.Pdf.StructuredDocuments;
using PelteRa.Models.Projects;
using PelteRa.Services.AI;
using PelteRa.Services.FeatureManagement;
using PelteRa.ViewModels.Services.Documents;
using PelteRa.ViewModels.Services.Errors;
using PelteRa.ViewModels.Services.Llm;
using PelteRa.ViewModels.ToolPanes.Projects;
using PelteRa.Interop.Jira;
using PelteRa.ViewModels.Services.Jira;
using PelteRa.Services.Jira;
using Utilities.DotNet.Services;
using IOPath = System.IO.Path;

namespace PelteRa.ViewModels.Dialogs.AI
{
    public sealed class AIAssistantVM : INotifyPropertyChanged
    {
        /// <summary>
        /// Looked up from the global service provider on every access instead of being stored, so
        /// each confirmation or notice resolves the dialog service afresh.
        /// </summary>
        private static IUserDialogService Dialogs => ServiceProvider.GetGlobalService<IUserDialogService>();

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the name of the calling property setter; setters that notify a
        /// different property pass nameof explicitly instead.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        // ── State ───────────────────────────────────────────────────────

        public ObservableCollection<ChatMessageVM> Messages { get; } = new();
        /// <summary>
        /// Attachments queued for the next send. Hidden entries are images pulled out of
        /// .docx/.xlsx files; they are sent but not shown. That is why HasAttachments counts only
        /// visible entries while CanSendMessage counts all of them.
        /// </summary>
        public ObservableCollection<AttachmentVM> Attachments { get; } = new();

        private readonly WorkspaceVM m_workspace;
        private readonly IFeatureManager m_featureManager;
        /// <summary>
        /// Created at the start of every send and disposed and nulled in that send's finally block.
        /// OnCancelStream cancels through this field. The exception filters in OnSendMessage test
        /// it to tell a user's stop from any other cancellation.
        /// </summary>
        private CancellationTokenSource m_cts;
        /// <summary>
        /// Rebuilt on each ordinary-chat turn and null when no project is open or the integration
        /// is unavailable. It is assigned before BuildSystemPrompt runs because that method reads
        /// it for its guidance text.
        /// </summary>
        private JiraChatTools m_jiraTools;
        private string m_lastDownloadFolder;
        /// <summary>
        /// Project file list for the file-suggestion popup, filled lazily. Null means not scanned
        /// yet, and OnWorkspaceChanged resets it to null when the current project changes.
        /// </summary>
        private List<FileRef> m_projectFiles;
        /// <summary>
        /// Set while a background scan runs so further keystrokes don't start a second scan.
        /// m_lastSuggestQuery keeps the newest query typed meanwhile, so the popup is refiltered
        /// with it once the scan completes.
        /// </summary>
        private bool m_scanningFiles;
        private string m_lastSuggestQuery = string.Empty;

        /// <summary>
        /// Compared in AddAttachmentFromPath with the file's size on disk before anything is read
        /// or decoded. The refusal notice states the same 5 MB figure in its own text, so the two
        /// must be kept in step.
        /// </summary>
        private const long MAX_FILE_SIZE_BYTES = 5 * 1024 * 1024; // 5 MB

        /// <summary>
        /// These texts are also members of NonConversational, which matches by exact string. A
        /// message is kept out of model requests only while its text is identical to one of these
        /// constants.
        /// </summary>
        private const string WelcomeText = "Hello! I'm your AI Assistant. How can I help you today?";
        private const string ClearedText = "Chat cleared. How can I help you?";

        // State announcements don't carry data; filter them out of the API context
private static readonly HashSet<string> NonConversational = new(StringComparer.Ordinal)
{
    WelcomeText, ClearedText, AssessmentOnText, AssessmentOffText,
    MaintenanceOnText, MaintenanceOffText,
};

        private string m_userInput = string.Empty;
        /// <summary>
        /// Bound to the input box. Each real change re-polls SendMessageCommand, whose CanExecute
        /// depends on the text, and recomputes the token and cost estimate under the box.
        /// ExpandDemoPrompt and OnSendMessage write through this same setter, so they trigger the
        /// same updates.
        /// </summary>
        public string UserInput
        {
            get => m_userInput;
            set
            {
                if (m_userInput != value)
                {
                    m_userInput = value;
                    OnPropertyChanged();
                    (SendMessageCommand as DelegateCommand)?.RaiseCanExecuteChanged();
                    UpdateSendEstimate();
                }
            }
        }

        /// <summary>
        /// Path of the single document under repair. While it is set, ordinary chat offers
        /// propose_file_edits. Code blocks holding a StructuredDocument root also become Apply
        /// cards named after this file instead of generic snippets. Null turns both off.
        /// </summary>
        private string m_repairTargetPath;

        public string RepairTargetPath
        {
            get => m_repairTargetPath;
            set
            {
                if (string.Equals(m_repairTargetPath, value, StringComparison.Ordinal))
                    return;

                m_repairTargetPath = value;
                OnPropertyChanged(nameof(RepairTargetPath));
            }
        }

        /// <summary>
        /// Root passed to ProjectFileSandbox.BackUp before a repaired file is overwritten. When it
        /// is null, both ApplyRepairedContent and the propose_file_edits card write without taking
        /// a backup.
        /// </summary>
        private string m_repairProjectRoot;

        public string RepairProjectRoot
        {
            get => m_repairProjectRoot;
            set
            {
                if (string.Equals(m_repairProjectRoot, value, StringComparison.Ordinal))
                    return;

                m_repairProjectRoot = value;
                OnPropertyChanged(nameof(RepairProjectRoot));
            }
        }

        /// <summary>
        /// Counts only visible attachments, so a queue holding just hidden embedded images shows no
        /// attachment strip. The collection does not notify this property, so every add, remove or
        /// clear raises it by hand.
        /// </summary>
        public bool HasAttachments => Attachments.Any(a => !a.IsHidden);

        private bool m_isProcessing;

        /// <summary>
        /// True for the whole of a send. CanSendMessage refuses while it is set and OnSendMessage
        /// also returns early on it, so a second turn cannot start while one is running.
        /// </summary>
        public bool IsProcessing
        {
            get => m_isProcessing;
            private set
            {
                if (m_isProcessing == value)
                    return;

                m_isProcessing = value;
                OnPropertyChanged();
            }
        }

        private bool m_isDemoMode;

        /// <summary>
        /// Recomputed by RefreshDemoMode from the stored provider kind. While it is true,
        /// ExpandDemoPrompt may replace a typed fragment with a canned prompt and queue that
        /// prompt's files.
        /// </summary>
        public bool IsDemoMode
        {
            get => m_isDemoMode;
            private set
            {
                if (m_isDemoMode == value)
                    return;

                m_isDemoMode = value;
                OnPropertyChanged();
            }
        }

        public string DemoBanner =>
            "Demo mode: AI answers are pre-recorded and the assessment is sped up — a production assessment may take several minutes.";

        /// <summary>
        /// Empty outside demo mode. RefreshDemoMode also falls back to empty when the
        /// DemoHooks.Prompts factory is null or returns null, so readers never see null.
        /// </summary>
        private IReadOnlyList<DemoPrompt> m_demoPrompts = Array.Empty<DemoPrompt>();

        public IReadOnlyList<DemoPrompt> DemoPrompts
        {
            get => m_demoPrompts;
            private set
            {
                if (Equals(m_demoPrompts, value))
                    return;

                m_demoPrompts = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Fills the input box with the canned full prompt when the user (re)sends a
        /// distinctive fragment of a demo prompt, and queues the matching attachments —
        /// demo mode only, so click-to-send stays spontaneous in every other mode.
        /// </summary>
        private void ExpandDemoPrompt()
        {
            // Nothing happens outside demo mode or without canned prompts, so ordinary sends are
            // never rewritten.
            if (!IsDemoMode || DemoPrompts.Count == 0)
                return;

            var match = MatchDemoPrompt(UserInput);
            if (match is null)
                return;

            // When the input already equals the full prompt (ignoring case and surrounding
            // spaces), the method returns before queuing attachments. Only a fragment triggers
            // expansion and the extra files.
            if (string.Equals(match.Prompt, UserInput?.Trim(), StringComparison.OrdinalIgnoreCase))
                return;

            UserInput = match.Prompt;

            var root = m_workspace?.CurrentProject?.ContainerFullPath;
            foreach (var rel in match.Attachments)
            {
                // Demo attachment paths are forward-slash relative paths resolved against the
                // project's container folder, e.g. 'docs/spec.pdf' becomes root\docs\spec.pdf on
                // Windows. Without a project the relative path is used as is. Files that are
                // missing or already attached (case-insensitive path match) are skipped.
                var full = root is null ? rel : System.IO.Path.Combine(root, rel.Replace('/', System.IO.Path.DirectorySeparatorChar));
                if (System.IO.File.Exists(full)
                    && !Attachments.Any(a => string.Equals(a.FilePath, full, StringComparison.OrdinalIgnoreCase)))
                    AddAttachmentFromPath(full, System.IO.Path.GetFileName(full));
            }
        }

        /// <summary>
        /// Delegates to DemoHooks.Match with the current prompt list. ExpandDemoPrompt uses the
        /// same call, so any other caller gets the match a send would use.
        /// </summary>
        public DemoPrompt MatchDemoPrompt(string typed)
            => DemoHooks.Match(typed, DemoPrompts);

        /// <summary>Re-reads the provider setting; called on construction and whenever the panel reloads.</summary>
        public void RefreshDemoMode()
        {
            // Judged from the stored ProviderKind string. Whenever demo mode is off, the prompt
            // list is reset to an empty array, so no stale canned prompt can match.
            IsDemoMode = DemoHooks.IsDemo(LlmProviderSettings.Load().ProviderKind);
            DemoPrompts = IsDemoMode ? DemoHooks.Prompts?.Invoke() ?? Array.Empty<DemoPrompt>() : Array.Empty<DemoPrompt>();
        }

        /// <summary>
        /// Status line text. OnSendMessage sets it to Processing, Ready or Error occurred; during a
        /// maintenance turn, Update-phase progress events overwrite it.
        /// </summary>
        private string m_statusMessage = "Ready";

        public string StatusMessage
        {
            get => m_statusMessage;
            private set
            {
                if (string.Equals(m_statusMessage, value, StringComparison.Ordinal))
                    return;

                m_statusMessage = value;
                OnPropertyChanged();
            }
        }

        /// <summary>Whether the user's license entitles them to the AI assistant.</summary>
        public bool IsLicensed => m_featureManager.IsAIAssistantEnabled;

        /// <summary>
        /// True only between EnableCancelStream at the start of a send and either OnCancelStream or
        /// the send's finally block. CancelStreamCommand's CanExecute reads it, so each change is
        /// followed by RaiseCanExecuteChanged.
        /// </summary>
        private bool m_canCancelStream;
        public bool CanCancelStream
        {
            get => m_canCancelStream;
            private set { if (m_canCancelStream != value) { m_canCancelStream = value; OnPropertyChanged(); } }
        }
        public ICommand CancelStreamCommand { get; }

        /// <summary>
        /// True while the workspace holds an assessment to iterate on and
        /// maintenance mode is off.
        /// </summary>
        public bool IsAssessmentMode => CanIterateAssessment && !IsMaintenanceMode;

        /// <summary>
        /// Whether an assessment context exists to iterate on (drives the
        /// toolbar Iterate toggle through its availability binding).
        /// </summary>
        public bool CanIterateAssessment => m_hasAssessmentContext();

        /// <summary>Banner text shown while iteration mode is active.</summary>
        public string AssessmentContextLabel => IsAssessmentMode
            ? "Edits update the artefacts in place; results show in the Assessment docks."
            : string.Empty;

        private bool m_isMaintenanceMode;

        /// <summary>
        /// True only while project-maintenance mode is genuinely on. Only
        /// reachable via <see cref="IncludeProjectFilesInContext"/>, which
        /// re-validates — so this can only be turned on for a licensed user
        /// with a maintainable project.
        /// </summary>
        public bool IsMaintenanceMode
        {
            get => m_isMaintenanceMode;
            private set
            {
                if (m_isMaintenanceMode == value)
                    return;

                m_isMaintenanceMode = value;
                OnPropertyChanged(nameof(IsAssessmentMode)); // it may have just flipped
                OnPropertyChanged(nameof(AssessmentContextLabel));
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Two-way surface for the maintenance toggle. Reading returns the effective mode; writing
        /// goes through SetMaintenanceMode, which may refuse the value. That method raises this
        /// property afterwards, so a refused 'true' snaps the toggle back to off.
        /// </summary>
        public bool IncludeProjectFilesInContext
        {
            get => IsMaintenanceMode;
            set => SetMaintenanceMode(value);
        }

        /// <summary>Whether there's anything to maintain: a licensed user with a project open.</summary>
        public bool CanMaintainProject => m_hasMaintainableProject() && IsLicensed;

        /// <summary>
        /// Written only by SetMaintenanceMode, together with IsMaintenanceMode. It is non-empty
        /// exactly while the mode is on.
        /// </summary>
        private string m_maintenanceContextLabel = string.Empty;

        public string MaintenanceContextLabel
        {
            get => m_maintenanceContextLabel;
            private set
            {
                if (string.Equals(m_maintenanceContextLabel, value, StringComparison.Ordinal))
                    return;

                m_maintenanceContextLabel = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Filled by FilterFileSuggest with at most 50 entries and emptied by CancelFileSuggest.
        /// </summary>
        public ObservableCollection<FileRef> FileSuggestions { get; } = new();

        private bool m_isFileSuggestOpen;
        public bool IsFileSuggestOpen
        {
            get => m_isFileSuggestOpen;
            private set { if (m_isFileSuggestOpen != value) { m_isFileSuggestOpen = value; OnPropertyChanged(); } }
        }

        private FileRef m_selectedFileSuggestion;
        /// <summary>
        /// Set to the first suggestion each time the list is refiltered, and to null on cancel.
        /// FileRef's Equals decides whether an assignment raises a change.
        /// </summary>
        public FileRef SelectedFileSuggestion
        {
            get => m_selectedFileSuggestion;
            set { if (!Equals(m_selectedFileSuggestion, value)) { m_selectedFileSuggestion = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// All commands are assigned once in the private constructor. SendMessageCommand and
        /// CancelStreamCommand are DelegateCommand instances; every place that changes their inputs
        /// re-polls their CanExecute via RaiseCanExecuteChanged.
        /// </summary>
        public ICommand SendMessageCommand { get; }
        public ICommand UploadContextCommand { get; }
        public ICommand ClearChatCommand { get; }
        public ICommand OpenAISettingsCommand { get; }

        // ── Construction ────────────────────────────────────────────────

        public AIAssistantVM(WorkspaceVM workspace = null)
            : this(workspace, null, null) { }

        /// <summary>
        /// Builds the view model with no workspace and with availability checks supplied by the
        /// caller. Without a workspace, OnSendMessage skips both the maintenance and the assessment
        /// paths, since each requires a workspace.
        /// </summary>
        internal AIAssistantVM(Func<bool> hasAssessmentContext, Func<bool> hasMaintainableProject)
            : this(null, hasAssessmentContext, hasMaintainableProject) { }

        /// <summary>
        /// Shared constructor. The availability delegates fall back to querying the workspace. They
        /// must be in place before CanIterateAssessment is read to seed
        /// m_announcedAssessmentContext, so a later RefreshAssessmentContext only announces a real
        /// change. m_featureManager is fetched before the commands exist because CanSendMessage
        /// reads IsLicensed through it. The chat opens with the welcome message, which
        /// NonConversational keeps out of model requests.
        /// </summary>
        private AIAssistantVM(
            WorkspaceVM workspace,
            Func<bool> hasAssessmentContext,
            Func<bool> hasMaintainableProject)
        {
            m_workspace = workspace;
            m_hasAssessmentContext = hasAssessmentContext
                ?? (() => m_workspace?.AssessmentTool.HasAssessmentContext ?? false);
            m_hasMaintainableProject = hasMaintainableProject
                ?? (() => m_workspace?.CurrentProject != null);

            m_featureManager = ServiceProvider.GetGlobalService<IFeatureManager>();
            m_featureManager.FeatureUpdated += OnFeatureUpdated;

            SendMessageCommand = new DelegateCommand(OnSendMessage, CanSendMessage);
            RefreshDemoMode();
            UploadContextCommand = new DelegateCommand(OnUploadContext);
            ClearChatCommand = new DelegateCommand(OnClearChat);
            OpenAISettingsCommand = new DelegateCommand(() =>
                ServiceProvider.GetGlobalService<ISettingsDialogService>().ShowSettings());
            CancelStreamCommand = new DelegateCommand(OnCancelStream, () => CanCancelStream);
            // Any attachment added or removed changes the next-send estimate, so the estimate is
            // recomputed from the collection event rather than at each call site.
            Attachments.CollectionChanged += (_, _) => UpdateSendEstimate();
            UpdateSendEstimate();
            m_announcedAssessmentContext = CanIterateAssessment;

            if (m_workspace is not null)
            {
                // These subscriptions exist only with a real workspace. The delegate-based
                // constructor gets no automatic refresh and depends on callers invoking
                // RefreshAssessmentContext.
                m_workspace.AssessmentTool.PropertyChanged += OnAssessmentToolChanged;
                m_workspace.PropertyChanged += OnWorkspaceChanged;
            }

            // The last folder used by the save dialogs comes from stored settings and falls back
            // to the user's Documents folder when none was saved.
            var settings = ClaudeSettings.Load();
            m_lastDownloadFolder = settings.LastDownloadFolder
                                   ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            Messages.Add(new ChatMessageVM
            {
                Text = WelcomeText,
                IsFromUser = false,
                Timestamp = DateTime.Now
            });
        }

        /// <summary>
        /// Only the AI assistant entitlement feeds CanSendMessage, so updates to other features are
        /// ignored.
        /// </summary>
        private void OnFeatureUpdated(string featureName)
        {
            if (featureName == nameof(IFeatureManager.IsAIAssistantEnabled))
                (SendMessageCommand as DelegateCommand)?.RaiseCanExecuteChanged();
        }

        // Switching projects drops the cached file list and everything the
        // maintenance session was scoped to (its project, its staged changes).
        private void OnWorkspaceChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only CurrentProject changes matter here. Nulling the session, the maintenance helper
            // and its project makes EnsureMaintenanceSession build a fresh session for the new
            // project on the next maintenance turn.
            if (e.PropertyName != nameof(WorkspaceVM.CurrentProject)) return;

            m_projectFiles = null; CancelFileSuggest(); // drop the old project's cached file list
            m_maintenanceSession = null;
            m_maintenance = null;
            m_maintProject = null;
            OnPropertyChanged(nameof(CanMaintainProject)); // refresh the toggle's availability display
        }

        private void OnAssessmentToolChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any other property change on the assessment tool is ignored.
            if (e.PropertyName == "HasAssessmentContext")
                RefreshAssessmentContext();
        }

        // ── Assessment-context / iteration mode ─────────────────────────

        private const string AssessmentOnText = "Assessment iteration mode is ON. Ask me to refine the reliability (FIT) prediction, "
            + "FMEA, or fault tree — I'll update the artefacts in place and the results refresh in the Assessment docks.";
        private const string AssessmentOffText = "Assessment iteration mode is off — back to general chat.";

        /// <summary>
        /// Injected availability check. CanIterateAssessment calls it on every read, so the result
        /// is never cached.
        /// </summary>
        private readonly Func<bool> m_hasAssessmentContext;
        /// <summary>
        /// The availability value last announced in the chat. RefreshAssessmentContext posts an
        /// On/Off message only when the current value differs, so repeated refreshes without a real
        /// change post nothing.
        /// </summary>
        private bool m_announcedAssessmentContext;

        // ── Project-maintenance mode ────────────────────────────────────

        private const string MaintenanceOnText = "Project maintenance mode is ON. I can read your project's files and the issues they raise, and "
            + "propose edits — every change is shown to you for approval before anything is written (originals are backed up).";
        private const string MaintenanceOffText = "Project maintenance mode is off — back to general chat.";
        private readonly Func<bool> m_hasMaintainableProject;
        /// <summary>
        /// Created by EnsureMaintenanceSession for the current project. Its Pending list gathers
        /// one turn's staged changes and is cleared at the start of the next turn.
        /// </summary>
        private ProjectMaintenance m_maintenance;
        private ToolCallingSession m_maintenanceSession;
        private IProject m_maintProject;
        /// <summary>
        /// Created on first need and reused by both the maintenance session's UI tool and ordinary
        /// chat's ui_action handling.
        /// </summary>
        private ChatUiActions m_uiActions;

        /// <summary>Re-evaluates iteration availability and announces it in the
        /// chat whenever it changes.</summary>
        internal void RefreshAssessmentContext()
        {
            // The three notifications are raised on every call, before the comparison, so bindings
            // re-read the derived values even when no announcement follows.
            var available = CanIterateAssessment;
            OnPropertyChanged(nameof(CanIterateAssessment));
            OnPropertyChanged(nameof(IsAssessmentMode));
            OnPropertyChanged(nameof(AssessmentContextLabel));

            if (available == m_announcedAssessmentContext)
                return;
            m_announcedAssessmentContext = available;
            Messages.Add(new ChatMessageVM
            {
                Text = available ? AssessmentOnText : AssessmentOffText,
                IsFromUser = false,
                Timestamp = DateTime.Now,
            });
        }

        /// <summary>
        /// Sending needs text or at least one attachment (hidden embedded images count), no turn in
        /// progress, and a licensed user. Example: empty text with one queued PDF can be sent;
        /// whitespace-only text with nothing queued cannot.
        /// </summary>
        private bool CanSendMessage()
            => (!string.IsNullOrWhiteSpace(UserInput) || Attachments.Count > 0) && !IsProcessing && IsLicensed;

        // ── Maintenance mode ────────────────────────────────────────────

        /// <summary>
        /// Turns maintenance mode on or off, keeping the banner in step and
        /// announcing the change in the chat.
        /// </summary>
        private void SetMaintenanceMode(bool on)
        {
            var effective = on && CanMaintainProject;     // can only turn on for an able project
            // changed compares against the effective value. Asking for 'on' for a project that
            // can't be maintained, while the mode is already off, therefore posts no announcement.
            var changed = effective != IsMaintenanceMode;

            IsMaintenanceMode = effective;
            MaintenanceContextLabel = effective
                ? "Project maintenance — I propose edits to your files; you approve each one before it is written (originals are backed up)."
                : string.Empty;

            // Raised unconditionally, so a toggle whose 'on' was refused re-reads the getter and
            // shows off again.
            OnPropertyChanged(nameof(IncludeProjectFilesInContext));
            OnPropertyChanged(nameof(IsAssessmentMode));
            OnPropertyChanged(nameof(AssessmentContextLabel));

            if (changed)
            {
                Messages.Add(new ChatMessageVM
                {
                    Text = effective ? MaintenanceOnText : MaintenanceOffText,
                    IsFromUser = false, Timestamp = DateTime.Now,
                });
            }
        }

        /// <summary>
        /// One maintenance turn: the model reads the project and its issues with read-only
        /// tools, and edits come back as staged proposals the user approves individually.
        /// Nothing is written here — every change is applied later, only after approval.
        /// </summary>
        private async Task<(string Text, List<FileChangeVM> FileChanges)> SendMaintenanceTurnAsync(
            string userMessage, IReadOnlyList<AttachmentVM> attachments, CancellationToken cancellationToken)
        {
            // CurrentProject is read without a null check; OnSendMessage calls this method only
            // after confirming a project is open. Pending is cleared first, so this turn's cards
            // show only changes staged during this turn.
            var project = m_workspace.CurrentProject;
            EnsureMaintenanceSession(project);
            m_maintenance.Pending.Clear();
            m_maintenance.PrepareTurn();

            var (text, apiAttachments) = PrepareSend(userMessage, attachments);
            // Progress<T> posts to the synchronization context captured at construction, so
            // StatusMessage is set on the UI thread. Only Update-phase events reach the status
            // line.
            var progress = new Progress<ProgressEvent>(e =>
            {
                if (e.Phase == AssessmentPhase.Update)
                    StatusMessage = e.Message;
            });

            // Attachments are passed only when images or PDFs are present; text attachments are
            // already folded into the message text by PrepareSend.
            var answer = await m_maintenanceSession.ContinueAsync(
                text, 50, progress, cancellationToken, apiAttachments.Count > 0 ? apiAttachments : null);

            // Artefacts built during the turn are staged once the session returns. Each pending
            // change then becomes a FileChangeVM card whose callback refreshes the project with
            // that change's path and reload flag after approval.
            m_maintenance.StageBuiltArtefacts();
            var cards = m_maintenance.Pending
                .Select(pc => new FileChangeVM(pc, () => RefreshProjectAfterEdit(project, pc.RelativePath, pc.ReloadAfter)))
                .ToList();
            return (answer, cards);
        }

        /// <summary>
        /// async void command handler that drives a whole turn. The order matters: the demo prompt
        /// is expanded before the input is captured, and the input and attachments are copied and
        /// cleared before the first await, so the user can type the next message while this one
        /// runs. Exceptions are caught inside, because no caller observes an async void method's
        /// task.
        /// </summary>
        private async void OnSendMessage()
        {
            if (IsProcessing) return;
            RefreshDemoMode(); // the LLM form's Demo checkbox only applies on panel reload, never mid-run

            // Checked again after RefreshDemoMode; ExpandDemoPrompt runs only for a non-empty
            // send.
            if (string.IsNullOrWhiteSpace(UserInput) && Attachments.Count == 0) return;
            ExpandDemoPrompt();

            var userMessage = UserInput?.Trim() ?? string.Empty;
            var attachments = Attachments.ToList();

            // Clearing UserInput through the property also re-polls SendMessageCommand and
            // recomputes the estimate. HasAttachments is raised by hand because clearing the
            // collection does not notify it.
            UserInput = string.Empty; Attachments.Clear(); OnPropertyChanged(nameof(HasAttachments));

            // ── Show user message ────────────────────────────────────────

            var userDisplayText = userMessage;
            // The bubble lists visible attachment names after a paperclip and leaves hidden images
            // out; an attachments-only send shows just the names. Example: 'summarize' with a.pdf
            // and b.png displays 'summarize\n📎 a.pdf, b.png'.
            var visibleAtts = attachments.Where(a => !a.IsHidden).ToList();
            if (visibleAtts.Count > 0)
            {
                var names = string.Join(", ", visibleAtts.Select(a => a.FileName));
                userDisplayText = string.IsNullOrEmpty(userMessage) ? $"📎 {names}" : $"{userMessage}\n📎 {names}";
            }

            Messages.Add(new ChatMessageVM { Text = userDisplayText, IsFromUser = true, Timestamp = DateTime.Now });
            // IsProcessing is set before the first await, so the send command disables
            // immediately.
            IsProcessing = true;
            StatusMessage = "Processing...";
            (SendMessageCommand as DelegateCommand)?.RaiseCanExecuteChanged();

            try
            {
                var aiResponse = string.Empty;
                var proposals = new List<ProposalVM>();
                List<FileChangeVM> fileChanges = null;
                LlmUsage usage = null;

                ChatMessageVM streamingMessage = null;
                var streamed = false;
                // A fresh source for each turn. It is disposed and nulled in finally, and
                // OnCancelStream reaches it only through this field.
                m_cts = new CancellationTokenSource();
                EnableCancelStream();

                // Precedence is maintenance, then assessment iteration, then ordinary chat.
                // Maintenance needs an open project and assessment needs a workspace; when that is
                // missing, the turn falls through to ordinary chat even if the mode flag is set.
                if (IsMaintenanceMode && m_workspace?.CurrentProject is { } project)
                {
                    try
                    {
                        (aiResponse, fileChanges) = await SendMaintenanceTurnAsync(userMessage, attachments, m_cts.Token);
                    }
                    catch (OperationCanceledException) when (m_cts?.IsCancellationRequested == true)
                    {
                        aiResponse = "_⏹ Stopped._";
                        fileChanges = null; // stopped — no proposals
                    }
                    // Usage is read from the session after the turn, even after a stop. Setting
                    // streamed marks the new bubble as streaming so RevealThenSettle can animate
                    // it in.
                    usage = m_maintenanceSession?.LastRunUsage;
                    streamed = true;
                }
                else if (IsAssessmentMode && m_workspace is not null)
                {
                    try
                    {
                        aiResponse = await SendAssessmentTurnAsync(userMessage, attachments, m_cts.Token);
                    }
                    catch (OperationCanceledException) when (m_cts?.IsCancellationRequested == true)
                    {
                        aiResponse = "_⏹ Stopped._";
                    }
                    usage = m_workspace.AssessmentTool.LastTurnUsage;
                    streamed = true;
                }
                else
                {
                    // Only ordinary chat streams. Its bubble is added empty up front and filled as
                    // deltas arrive, and this same bubble later receives the final text, usage and
                    // cards.
                    streamingMessage = new ChatMessageVM
                    {
                        Text = string.Empty, IsFromUser = false, Timestamp = DateTime.Now, IsStreaming = true,
                    };
                    Messages.Add(streamingMessage);
                    var streamedText = new System.Text.StringBuilder();
                    var sinceFlush = Stopwatch.StartNew();
                    // Every delta is appended to the buffer, but the bubble is updated only when
                    // 20 ms have passed since its last update. Deltas arriving inside that window
                    // wait in the buffer until the next update or until the final text is assigned
                    // after the await.
                    var reveal = new Progress<string>(delta =>
                    {
                        streamedText.Append(delta);
                        if (sinceFlush.ElapsedMilliseconds < 20) return; // ~50 dispatcher updates/s
                        sinceFlush.Restart();
                        streamingMessage.Text = streamedText.ToString();
                    });
                    try
                    {
                        (aiResponse, proposals, usage, fileChanges) =
                            await SendOrdinaryChatAsync(userMessage, attachments, reveal, m_cts.Token);
                    }
                    catch (OperationCanceledException) when (m_cts?.IsCancellationRequested == true)
                    {
                        // On a user stop the partial text is kept and the stop marker appended,
                        // e.g. 'Partial answer' becomes 'Partial answer\n\n_⏹ Stopped._'; with
                        // nothing streamed, only the marker remains. Proposals, usage and file
                        // changes keep their defaults.
                        var partial = streamedText.ToString();
                        aiResponse = (partial.Length > 0 ? partial + "\n\n" : string.Empty) + "_⏹ Stopped._";
                    }
                    finally
                    {
                        // Runs in finally, so the bubble leaves its streaming state even when the
                        // call throws something other than a user stop.
                        streamingMessage.IsStreaming = false;
                    }
                }

                // A reply made only of a tool call carries no text. A short lead-in is supplied so
                // the bubble above the proposal cards isn't empty, worded for one document or for
                // several.
                if (proposals.Count > 0 && string.IsNullOrWhiteSpace(aiResponse))
                {
                    aiResponse = proposals.Count == 1
                        ? "I prepared the following document from your file. Review it and choose where to add it:"
                        : $"I prepared {proposals.Count} documents from your file. Review each and choose where to add it:";
                }

                // In streaming mode the answer is already in the chat — enrich that
                // bubble instead of adding a second one beneath it.
                var aiMessage = streamingMessage ?? new ChatMessageVM
                {
                    IsFromUser = false, Timestamp = DateTime.Now, IsStreaming = streamed,
                };
                // The usage caption is set on this bubble, the usage is added to the session
                // totals, and the next-send estimate is refreshed because the history it counts
                // has just grown.
                aiMessage.Text = aiResponse;
                aiMessage.UsageText = FormatTurnUsage(usage);
                AccumulateSessionUsage(usage);
                UpdateSendEstimate();
                foreach (var proposal in proposals)
                    aiMessage.Proposals.Add(proposal);
                if (fileChanges is not null)
                    foreach (var fileChange in fileChanges)
                        aiMessage.FileChanges.Add(fileChange);

                // Each fenced code block becomes a downloadable file named snippet_1, snippet_2
                // and so on, with the block's extension. When a repair target is set and the block
                // holds a StructuredDocument root, the file takes the target's name and gets an
                // Apply button that overwrites the target after a backup. The index still advances
                // for such blocks, so a following plain block is numbered past them.
                var snippetIndex = 1;
                foreach (var (language, content, extension) in CodeBlockExtractor.Extract(aiResponse))
                {
                    var fileName = (RepairTargetPath is not null
                        && content.Contains("<StructuredDocument", StringComparison.Ordinal))
                            ? IOPath.GetFileName(RepairTargetPath)           // repair map: offer Apply
                            : $"snippet_{snippetIndex}{extension}";
                    
                    var generatedFile = new GeneratedFileVM
                    {
                        FileName = fileName,
                        Content = content,
                        SizeBytes = Encoding.UTF8.GetByteCount(content),
                        SaveCommand = new DelegateCommand(() => SaveGeneratedFile(fileName, content))
                    };
                    if (RepairTargetPath is not null
                        && content.Contains("<StructuredDocument", StringComparison.Ordinal))
                    {
                        generatedFile.ApplyButtonText = $"Apply to {fileName} (backup first)";
                        generatedFile.ApplyCommand = new DelegateCommand(() => ApplyRepairedContent(content));
                    }
                    aiMessage.GeneratedFiles.Add(generatedFile);
                    snippetIndex++;
                }

                // Save-as captures the final response text, including appended notes and any stop
                // marker.
                aiMessage.SaveAsCommand = new DelegateCommand(() => SaveMessageAs(aiResponse));

                // Ordinary chat's bubble is already in Messages; only the two tool-session paths
                // add a new bubble here.
                if (streamingMessage is null)
                {
                    Messages.Add(aiMessage);
                    if (streamed)
                        RevealThenSettle(aiMessage); // animates in parallel — never delays the next turn
                }

                StatusMessage = "Ready";
            }
            catch (Exception ex)
            {
                // The exception is also passed to LlmStatus. Messages containing 'too long' or
                // 'maximum context' (any case) get the context-window advice; every other error
                // shows its raw message.
                LlmStatus.ReportException(ex);
                var reason = ex.Message.Contains("too long", StringComparison.OrdinalIgnoreCase)
                             || ex.Message.Contains("maximum context", StringComparison.OrdinalIgnoreCase)
                    ? "The conversation no longer fits the model's context window."
                      + "\n\nRemove large attachments, or use Clear chat to start fresh — the documents in your project are not affected."
                    : "Error communicating with the AI service:\n" + ex.Message;
                Dialogs.Notify(reason, "AI Assistant Error", UserDialogSeverity.Error);
                StatusMessage = "Error occurred";
            }
            finally
            {
                // Runs on success, stop and error alike. The stop button is disabled before the
                // source is disposed, and the field is nulled so a late OnCancelStream finds
                // nothing to cancel.
                DisableCancelStream();
                m_cts?.Dispose();
                m_cts = null;
                IsProcessing = false;
                (SendMessageCommand as DelegateCommand)?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Keeps a just-arrived answer in its streaming state for a moment scaled to its
        /// length, then settles the bubble into the final render. Fire-and-forget.
        /// </summary>

        private async void RevealThenSettle(ChatMessageVM bubble)
        {
            // The delay is three milliseconds per character of text, clamped to 0.7–9 s. Example:
            // 100 characters wait 700 ms, 1000 characters wait 3 s, and 5000 or more wait 9 s.
            // Being async void, the caller continues immediately.
            await Task.Delay(Math.Clamp(bubble.Text.Length * 3, 700, 9000));
            bubble.IsStreaming = false;
        }

        private void EnableCancelStream()
        {
            CanCancelStream = true;
            (CancelStreamCommand as DelegateCommand)?.RaiseCanExecuteChanged();
        }

        private void DisableCancelStream()
        {
            CanCancelStream = false;
            (CancelStreamCommand as DelegateCommand)?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Only requests cancellation. The running turn sees the token, its exception filter turns
        /// the stop into the Stopped text, and OnSendMessage's finally block does the cleanup. Any
        /// exception from Cancel, such as on an already disposed source, is swallowed.
        /// </summary>
        private void OnCancelStream()
        {
            try { m_cts?.Cancel(); }
            catch { }
            StatusMessage = "Stopping…";
            CanCancelStream = false;
            (CancelStreamCommand as DelegateCommand)?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Assessment iteration turn: straight pass-through to the
        /// assessment's own tool-loop session, whose edits already auto-apply
        /// in place. Returns the model's final wording (or a line surfacing a
        /// rolled-back invalid edit).
        /// </summary>
        private async Task<string> SendAssessmentTurnAsync(
            string userMessage, IReadOnlyList<AttachmentVM> attachments, CancellationToken cancellationToken)
        {
            // PrepareSend inlines text attachments; only media parts travel as attachments, and
            // null is passed when there are none.
            var (text, apiAttachments) = PrepareSend(userMessage, attachments);
            return await m_workspace.AssessmentTool.ContinueAsync(
                text, apiAttachments.Count > 0 ? apiAttachments : null, cancellationToken);
        }

        /// <summary>
        /// Builds (or reuses) the tool-calling session for maintenance mode, scoped
        /// to <paramref name="project"/>.
        /// </summary>
        private void EnsureMaintenanceSession(IProject project)
        {
            // A session is reused while the same project object stays open; a different project,
            // or the reset in OnWorkspaceChanged, rebuilds it. Provider settings are read only
            // here, so a settings change reaches maintenance mode only when the session is next
            // rebuilt.
            if (m_maintenanceSession is not null && ReferenceEquals(m_maintProject, project))
                return;

            var settings = LlmProviderSettings.Load();
            var kind = ResolveKind(settings.ProviderKind);
            var key = settings.ResolveApiKey();
            var model = string.IsNullOrWhiteSpace(settings.Model) ? null : settings.Model.Trim();
            var baseUrl = string.IsNullOrWhiteSpace(settings.BaseUrl) ? null : settings.BaseUrl.Trim();
            var provider = ProviderFactory.Create(kind, key, model, baseUrl, thinkingBudgetTokens: settings.ThinkingBudgetTokens);

            var errors = ServiceProvider.GetGlobalService<IErrorCollector>();
            m_maintenance = new ProjectMaintenance(project, errors);
            // Tool calls in this session work in the maintenance helper's staging directory, which
            // holds their output until the user approves a card.
            var context = new ToolContext(m_maintenance.StagingDirectory);
            m_uiActions ??= new ChatUiActions(m_workspace);

            var prompt = new System.Text.StringBuilder(MaintenanceSystemPrompt());
            var registry = m_maintenance.BuildRegistry().Add(new ChatUiActions.Tool(m_uiActions));
            // Issue-tracker tools stage their file changes into the same Pending list as the
            // maintenance tools, so they show up as the same kind of approval card. Their guidance
            // is appended to the prompt only when the tools could be built.
            var jiraTools = TryBuildJiraTools(project, m_maintenance.Pending.Add);
            if (jiraTools is not null)
            {
                foreach (var tool in jiraTools.Tools)
                    registry.Add(tool);
                prompt.Append(jiraTools.GuidanceForPrompt(false));
            }
            AppendApplicationKnowledge(prompt);

            m_maintenanceSession = new ToolCallingSession(provider, registry, context, prompt.ToString());
            m_maintProject = project;
        }

        /// <summary>
        /// Callback run after a card is approved. It either reloads the whole project, or refreshes
        /// the project's folder tree and reloads the open document at the given relative path. Any
        /// failure is swallowed, so a refresh problem doesn't turn an applied change into an error.
        /// </summary>
        private void RefreshProjectAfterEdit(IProject project, string relativePath, bool reload)
        {
            try
            {
                if (reload)
                {
                    m_workspace?.ReloadCurrentProject();
                }
                else
                {
                    m_workspace?.RefreshFolderSubtree(project);
                    m_workspace?.ReloadOpenDocument(relativePath);
                }
            }
            catch { }
        }

        /// <summary>
        /// Text only: the tools it describes are registered by EnsureMaintenanceSession, not by
        /// this string.
        /// </summary>
        private static string MaintenanceSystemPrompt()
            => "You are the PelteRa project-maintenance assistant for the user's currently open project. You help review,\r\n" +
               "tidy and fix the project's documents.\r\n" +
               "\r\n" +
               "Tools:\r\n" +
               "- list_project_files / read_project_file: explore and read any project file (decoded to text/JSON).\r\n" +
               "- parse_design: parse a schematic / netlist (Altium .SchDoc, Eagle, KiCad, SPICE, Protel, OrCAD, Allegro) into a\r\n" +
               "  normalized BOM + netlist (components and their connectivity). Use this for .SchDoc / netlist files instead of\r\n" +
               "  read_project_file.\r\n" +
               "- read_document_issues: the errors / warnings / infos the project's documents currently raise.\r\n" +
               "- write_project_file: propose new contents for a PLAIN-TEXT file (.txt/.md/.csv-as-text/code) ONLY.\r\n" +
               "- create_strdoc: CREATE a new StructuredDocument (.strdoc) from an item list. .strdoc is the project's native\r\n" +
               "  format for requirements, definitions and other structured content — use this (never write_project_file / a\r\n" +
               "  .md) whenever you are asked to generate or create a structured or requirements document. Documents are\r\n" +
               "  COLUMNAR: declare extra typed columns ('columns') and fill them per item ('cells') for every structured field\r\n" +
               "  the source carries — priority, owner, status, dates, numeric limits — instead of packing them into the\r\n" +
               "  contents markdown.\r\n" +
               "- edit_strdoc: propose rewriting an EXISTING StructuredDocument (.strdoc) from a full item list — canonical and\r\n" +
               "  valid by construction, so use it to fix structure or content (including syntactic/format errors). When the\r\n" +
               "  document has typed columns beyond the default schema, refill them per item via 'cells' (their values show in\r\n" +
               "  read_project_file's decoded view); omitting them resets those columns to defaults.\r\n" +
               "- make_strdoc_unique: fix a 'document identifier that is not unique in the project' error by giving the .strdoc a\r\n" +
               "  fresh id in its XML. This error means two documents share the same id (usually from a copy); edit_strdoc does\r\n" +
               "  NOT change the id, so for this specific issue use make_strdoc_unique on the affected file(s).\r\n" +
               "- Assessment build tools — generate reliability/safety artefacts and deliverables:\r\n" +
               "  - build_sfit: component BOM JSON -> .sfit (IEC/TR 62380 FIT). Build this FIRST.\r\n" +
               "  - build_fmea: FMEA rows JSON -> .sfmea, with FIT seeded from the .sfit you just built (so build_sfit first).\r\n" +
               "  - build_fta: fault-tree JSON -> .fta, basic-event FIT seeded from the .sfit.\r\n" +
               "  - total_fit / validate_roundtrip / read_artifact: aggregate a .sfit's FIT, byte-stability check, decode an artefact.\r\n" +
               "  - build_csv / build_xlsx / build_docx / build_pdf: produce CSV / XLSX / Word / PDF deliverables from your data/markdown.\r\n" +
               "  A typical flow: parse_design a schematic -> build_sfit from its components -> build_fmea -> build_fta. These tools\r\n" +
               "  write to a private staging area, and each artefact they produce is shown to the user as an approval card (like\r\n" +
               "  every other change) before it is copied into the project — so build confidently; nothing is written until approved.\r\n" +
               "- read_strdoc_xml / write_strdoc_xml: read and rewrite the RAW .strdoc XML. This is the general-purpose tool for\r\n" +
               "  anything the item view can't express — document ids, cross-document RELATIONS, structure, syntax. Read first,\r\n" +
               "  change only what's needed, send the whole well-formed <StructuredDocument> back.\r\n" +
               "\r\n" +
               "Important — ids and relations: documents reference each other by their <StructuredDocument id>. If you change a\r\n" +
               "document's id (make_strdoc_unique, or via write_strdoc_xml), every relation in OTHER documents that points to the\r\n" +
               "OLD id becomes a 'broken relation'. So when you change an id, also read those related documents' XML and update\r\n" +
               "their relation references to the new id (write_strdoc_xml). Prefer fixing the whole set of related documents\r\n" +
               "together so you don't trade one error for another.\r\n" +
               "\r\n" +
               "Rules:\r\n" +
               "- The project's native structured-document format is .strdoc. When the user asks for a structured document,\r\n" +
               "  requirements document, definitions list, etc. — extracted from a source file or written from scratch — produce a\r\n" +
               "  .strdoc with create_strdoc. For TABULAR data (CSV/TSV imports, anything needing its own typed columns) use\r\n" +
               "  create_strdoc_table instead — it builds a custom column schema deterministically; never hand-write strdoc XML\r\n" +
               "  for that. Do NOT write a .md/.txt with write_project_file for either; write_project_file is only\r\n" +
               "  for genuinely plain-text/code files.\r\n" +
               "- Read before you edit; base every change on the file's actual current content.\r\n" +
               "- read_project_file returns a DECODED view of a document. For a .strdoc that view is JSON (the document's items)\r\n" +
               "  — this is normal, it is NOT the raw file and NOT corruption. Edit a .strdoc by passing the corrected items to\r\n" +
               "  edit_strdoc; never try to write JSON or markdown into a .strdoc with write_project_file.\r\n" +
               "- edit_strdoc rebuilds the entire document from the items you give it, so it REPAIRS a malformed or broken\r\n" +
               "  .strdoc by overwriting it canonically. Never tell the user to delete and recreate a document, or that a file\r\n" +
               "  is unfixable — supply the corrected items to edit_strdoc instead. Use the exact path from list_project_files.\r\n" +
               "- edit_strdoc REPLACES the whole document: read it first and include ALL of its items, changing only what needs\r\n" +
               "  fixing. Omitting items deletes them — never send a partial item list.\r\n" +
               "- You never write files yourself. Every write_project_file / edit_strdoc call is shown to the user as a card\r\n" +
               "  they approve or discard, and originals are backed up automatically — so propose confidently, keep each change\r\n" +
               "  focused, and briefly explain what you changed and why.\r\n" +
               "- Stay within the open project. Answer concisely in Markdown.\r\n" +
               "- Call report_progress every step or two with one short, plain-language sentence about what you're doing.\r\n" +
               "- ui_action: perform whitelisted user-interface actions (show/hide panes, open a document, open the\r\n" +
               "  configuration / PDF export / License Management dialogs). AI-related surfaces are not operable.";

        /// <summary>
        /// An ordinary chat turn: plain conversation, plus the document-proposal,
        /// Jira, interface and repair tools where they apply. The assessment-iteration
        /// and maintenance modes never reach this path; see <see cref="OnSendMessage"/>.
        /// </summary>
        private async Task<(string Text, List<ProposalVM> Proposals, LlmUsage Usage, List<FileChangeVM> FileChanges)> SendOrdinaryChatAsync(
            string userMessage, IReadOnlyList<AttachmentVM> attachments,
            IProgress<string> onTextDelta = null, CancellationToken cancellationToken = default)
        {
            // Settings are read on every call, so a provider or model change applies to the next
            // ordinary send. Model and base URL are trimmed, and blank values become null.
            var settings = LlmProviderSettings.Load();
            var kind = ResolveKind(settings.ProviderKind);
            var key = settings.ResolveApiKey();
            var model = string.IsNullOrWhiteSpace(settings.Model) ? null : settings.Model.Trim();
            var baseUrl = string.IsNullOrWhiteSpace(settings.BaseUrl) ? null : settings.BaseUrl.Trim();

            // Without a key for a real provider, a guidance reply comes back with no proposals, no
            // usage and no cards, before any network call. Mock and Demo need no key.
            if (kind is not ProviderKind.Mock and not ProviderKind.Demo && string.IsNullOrWhiteSpace(key))
                return ("No provider is configured. Open **Tools → Settings…** to choose a model and key.", new List<ProposalVM>(), null, null);

            var provider = ProviderFactory.Create(kind, key, model, baseUrl, thinkingBudgetTokens: settings.ThinkingBudgetTokens);
            
            var projectOpen = m_workspace?.CurrentProject is not null;
            var jiraStaged = new List<PendingFileChange>();
            // Issue-tracker tools are rebuilt on every turn and stage into a list local to this
            // turn. They are stored in the field before BuildSystemPrompt runs, because that
            // method reads the field.
            m_jiraTools = projectOpen ? TryBuildJiraTools(m_workspace.CurrentProject, jiraStaged.Add) : null;
            var conversation = new List<ChatMessage> { ChatMessage.System(BuildSystemPrompt(projectOpen)) };

            // History leaves out bubbles still streaming, which includes the empty reply bubble
            // OnSendMessage has just added, and the mode announcements. The last remaining entry
            // is the user's current message.
            var history = Messages.Where(m => !m.IsStreaming && !NonConversational.Contains(m.Text)).ToList();
            for (var i = 0; i < history.Count; i++)
            {
                var message = history[i];
                var current = i == history.Count - 1;
                if (message.IsFromUser)
                {
                    if (current)
                    {
                        // The current message is rebuilt from the raw input, not from the bubble
                        // text with its paperclip line. The sent text and media are stored on the
                        // bubble so later turns replay exactly what the model saw, attachments
                        // included.
                        var (sentText, sentAttachments) = PrepareSend(userMessage, attachments);
                        message.SentText = sentText;
                        message.SentAttachments = sentAttachments;
                        conversation.Add(ChatMessage.User(
                            sentText, sentAttachments.Count > 0 ? sentAttachments : null));
                    }
                    else
                    {
                        // Earlier user turns fall back to their display text when nothing was
                        // stored for them.
                        conversation.Add(ChatMessage.User(
                            message.SentText ?? message.Text,
                            message.SentAttachments is { Count: > 0 } ? message.SentAttachments : null));
                    }
                }
                else
                {
                    conversation.Add(ChatMessage.Assistant(message.Text));
                }
            }

            // Cost backstop: older turns fall out once the conversation exceeds this budget.
            var budget = ContextBudgetTokens();
            var trimmedTurns = TrimToContextBudget(conversation, budget);
            // Trimming drops the oldest turns after the system prompt but always keeps the latest
            // message. If the system prompt plus that message alone still exceed the budget, the
            // request is refused with the estimate. Example: a 176K budget and a 190K-token
            // attachment returns 'about 190K tokens … (≈176K)' without calling the provider.
            if (conversation.Sum(EstimateMessageTokens) > budget)
                return ($"This message and its attachments are about {Compact(conversation.Sum(EstimateMessageTokens))} tokens — "
                        + $"more than the selected model can accept (≈{Compact(budget)}). "
                        + "Remove or shrink an attachment, or split the request into smaller parts.",
                        new List<ProposalVM>(), null, null);

            // When no project's open, there's nothing to surface documents into, and the
            // change-application tool would have to silently ignore even if called.
            var tools = new List<ToolSpec>();
            // Proposal tools need an open project, ui_action needs a workspace, and
            // propose_file_edits is offered only while a repair target is set.
            if (projectOpen)
            {
                tools.Add(ProposeDocumentsTool);
                tools.Add(CreateTableDocumentTool);
            }
            if (m_jiraTools is not null)
                tools.AddRange(m_jiraTools.Specs);
            if (m_workspace is not null) tools.Add(UiActionToolSpec);
            if (RepairTargetPath is not null) tools.Add(ProposeFileEditsTool);
            IReadOnlyList<ToolSpec> toolset = tools;

            // With a delta sink the streaming call is used; OnSendMessage always passes one, so
            // the non-streaming branch is only for callers that omit it.
            var turn = onTextDelta is null
                ? await provider.CompleteAsync(conversation, toolset, cancellationToken)
                : await provider.CompleteStreamingAsync(conversation, toolset, onTextDelta, cancellationToken);
            var problems = new List<string>();
            // Tool calls are processed after the model returns, in this order: document proposals,
            // ui_action, issue-tracker calls, then propose_file_edits. Their notes and problems
            // are appended to the reply text further below.
            var proposals = ParseProposals(turn, problems);

            // ui_action calls mutate the interface right away (pane toggles and the like
            // are reversible anyway); their outcomes feed back in italics below the answer.
            var actionNotes = new List<string>();
            // Each ui_action runs at once. Unreadable arguments add a constant note instead of
            // failing the turn, and without a workspace the loop stops at the first call.
            foreach (var call in turn.ToolCalls.Where(c => c.Name == "ui_action"))
            {
                if (m_workspace is null) break;                 // no UI to drive
                m_uiActions ??= new ChatUiActions(m_workspace);
                try
                {
                    var args = JsonNode.Parse(call.ArgumentsJson) as JsonObject;
                    actionNotes.Add(m_uiActions.Execute(args?["action"]?.GetValue<string>() ?? string.Empty,
                        args?["target"]?.GetValue<string>()));
                }
                catch
                {
                    actionNotes.Add("The requested interface action could not be read.");
                }
            }

            // Jira file proposals follow the same approval-card path as propose_file_edits.
            List<FileChangeVM> jiraCards = null;
            if (m_jiraTools is not null)
            {
                IProject jiraProject = m_workspace?.CurrentProject;
                if (jiraProject is not null)
                {
                    // Issue-tracker calls are awaited one by one, and each result becomes an
                    // italic note. Whatever has been staged through jiraStaged.Add by the time
                    // they finish becomes an approval card that refreshes the project after
                    // approval.
                    foreach (var call in turn.ToolCalls.Where(c => JiraChatTools.IsJiraTool(c.Name)))
                        actionNotes.Add(await m_jiraTools.ExecuteForChatAsync(call.Name, call.ArgumentsJson, cancellationToken));
                    foreach (var staged in jiraStaged)
                    {
                        (jiraCards ??= new List<FileChangeVM>()).Add(new FileChangeVM(staged,
                            () => RefreshProjectAfterEdit(jiraProject, staged.RelativePath, staged.ReloadAfter)));
                    }
                }
            }
            // Repair edit cards join the same list as the issue-tracker cards; each call yields
            // either a card or a problem line.
            var fileChanges = jiraCards;
            foreach (var call in turn.ToolCalls.Where(c => c.Name == "propose_file_edits"))
            {
                var (card, issue) = BuildRepairEditCard(call.ArgumentsJson);
                if (card is not null) (fileChanges ??= new List<FileChangeVM>()).Add(card);
                if (issue is not null) problems.Add(issue);
            }

            var text = turn.Text ?? string.Empty;
            // The reply text is extended with, in order, the trimmed-turns notice, the action
            // notes in italics, and the problem lines, each starting with a warning sign. A blank
            // line separates a block only when text comes before it. Example: empty text plus one
            // note gives just '_note_'.
            if (trimmedTurns > 0)
                text += (text.Length > 0 ? "\n\n" : string.Empty)
                        + $"_({trimmedTurns} older message(s) were left out of this request to fit the model's context window. "
                        + "Use Clear chat to start fresh.)_";
            if (actionNotes.Count > 0)
                text += (text.Length > 0 ? "\n\n" : string.Empty)
                        + string.Join("\n", actionNotes.Select(n => $"_{n}_"));
            if (problems.Count > 0)
                text += (text.Length > 0 ? "\n\n" : string.Empty)
                        + "⚠ " + string.Join("\n\n⚠ ", problems);

            return (text, proposals, turn.Usage, fileChanges);
        }

        /// <summary>
        /// Repair maps exist for exactly one document under repair: the single
        /// attached .strdoc. The model proposes exact find/replace edits (cheap,
        /// small replies — never a full document rewrite); one approval card,
        /// backup-before-write, then an atomic modify. Edits that don't match
        /// anymore are reported back to the model rather than partially applied.
        /// </summary>
        private (FileChangeVM Card, string Problem) BuildRepairEditCard(string argumentsJson)
        {
            // The target must still exist on disk when the edits are proposed; otherwise a problem
            // line goes back to the model and no card is made.
            var target = RepairTargetPath;
            if (target is null || !System.IO.File.Exists(target))
                return (null, "propose_file_edits: no repair target file is attached to this chat.");

            try
            {
                var args = JsonNode.Parse(argumentsJson) as JsonObject;
                if (args?["edits"] is not JsonArray editsArray || editsArray.Count == 0)
                    return (null, "propose_file_edits: no edits given.");
                // A missing summary becomes 'repair' in the card title.
                var summary = args?["summary"]?.GetValue<string>() ?? "repair";

                // Edits are applied in sequence to a working copy, so each 'find' is matched
                // against the text as already changed by earlier edits. One empty, missing or
                // repeated 'find' rejects the whole set, so nothing is partly applied. Example:
                // edits A→B then B→C, on text with one A and no B, turn the A into C.
                var text = System.IO.File.ReadAllText(target);
                var working = text;
                var fromPreview = new List<string>();
                var toPreview = new List<string>();
                foreach (var node in editsArray)
                {
                    var find = node?["find"]?.GetValue<string>() ?? string.Empty;
                    var replace = node?["replace"]?.GetValue<string>() ?? string.Empty;
                    if (find.Length == 0)
                        return (null, "propose_file_edits: an edit has an empty 'find'.");

                    var first = working.IndexOf(find, StringComparison.Ordinal);
                    if (first < 0)
                        return (null, $"propose_file_edits: this text is not in the file " +
                                      $"(did it change?): «{Shorten(find)}»");
                    // Searching again from first + 1 also finds a second occurrence that overlaps
                    // the first, e.g. 'aa' inside 'aaa'.
                    if (working.IndexOf(find, first + 1, StringComparison.Ordinal) >= 0)
                        return (null, $"propose_file_edits: this text is not unique — " +
                                      $"include more surrounding context: «{Shorten(find)}»");

                    working = working.Remove(first, find.Length).Insert(first, replace);
                    fromPreview.Add(Shorten(find, 300));
                    toPreview.Add(Shorten(replace, 300));
                }
                // A set whose net result is the original text, such as replacing text with itself,
                // yields no card.
                if (working == text)
                    return (null, "propose_file_edits: the edits change nothing.");

                var name = System.IO.Path.GetFileName(target);
                var newContent = working;
                // The card shows each find and replace, cut to 300 characters and separated by a
                // divider line. The new content is computed now and captured by ApplyFn. ApplyFn
                // backs the file up when a project root is known, writes a temp file with a UTF-8
                // BOM beside the target, then deletes the target and moves the temp file into
                // place. After apply, the whole project reloads.
                var card = new FileChangeVM(new PendingFileChange
                {
                    RelativePath = name,
                    Action = $"Repair document — {summary}",
                    BeforePreview = string.Join("\n⸻\n", fromPreview),
                    AfterPreview = string.Join("\n⸻\n", toPreview),
                    ReloadAfter = true,
                    ApplyFn = () =>
                    {
                        if (RepairProjectRoot is not null && System.IO.File.Exists(target))
                            ProjectFileSandbox.BackUp(RepairProjectRoot, target);
                        // The GUID suffix keeps the temp name distinct from existing files. The
                        // target is deleted first because File.Move without the overwrite flag
                        // throws when the destination exists.
                        var tmp = target + ".tmp-" + Guid.NewGuid().ToString("N");
                        System.IO.File.WriteAllText(tmp, newContent, new UTF8Encoding(true));
                        if (System.IO.File.Exists(target)) System.IO.File.Delete(target);
                        System.IO.File.Move(tmp, target);
                        return $"Repaired {name} — backup taken; undo via Check & Repair → Restore or the File History pane.";
                    }
                }, () => m_workspace?.ReloadCurrentProject());
                return (card, null);
            }
            catch (Exception ex)
            {
                return (null, $"propose_file_edits could not be read: {ex.Message}");
            }
        }

        /// <summary>
        /// Example: a 200-character string becomes its first 160 characters plus an ellipsis;
        /// strings of max characters or fewer are returned unchanged.
        /// </summary>
        private static string Shorten(string text, int max = 160)
            => text.Length > max ? text[..max] + "…" : text;

        /// <summary>
        /// Appends the menu catalog and the ui_action teaching instructions. If the menu directory
        /// can't be resolved or returns blank text, nothing is appended and the prompt simply lacks
        /// a menu section.
        /// </summary>
        private static void AppendMenuGuidance(System.Text.StringBuilder sb)
        {
            string menus;
            try { menus = ServiceProvider.GetGlobalService<IMenuDirectory>().DescribeMenus(); }
            catch { return; }     // directory not wired (tests): simply no catalog
            if (string.IsNullOrWhiteSpace(menus)) return;

            sb.Append("\n\nHELPING WITH THE INTERFACE: when the user asks how to do something in PelteRa ");
            sb.Append("(a help/how-to question), guide them hands-on with the ui_action tool instead of only ");
            sb.Append("describing steps: 'highlight_menu' spotlights the entry so they see where it lives ");
            sb.Append("(preferred while teaching), 'invoke_menu' opens it for them (good for dialogs, panes ");
            sb.Append("and views). Entries marked [highlight only] or [disabled right now] can be highlighted ");
            sb.Append("but never invoked. Outside help questions, do not touch the interface unless the user ");
            sb.Append("asks to be taken somewhere. Application menus (exact targets):\n");
            sb.Append(menus);
        }

        /// <summary>
        /// Built on every ordinary turn, in this order: base instructions, then proposal-tool
        /// guidance and the project tree when a project is open, then issue-tracker guidance when
        /// m_jiraTools is set for this turn, then menus, application knowledge and enabled skills.
        /// </summary>
        private string BuildSystemPrompt(bool projectOpen)
        {
            var sb = new System.Text.StringBuilder(
                "You are the PelteRa AI assistant. Answer concisely and format replies in Markdown.");

            if (projectOpen)
            {
                sb.Append("\n\nWhen the user uploads or pastes a document (e.g. meeting minutes, a requirements draft) and wants it ");
                sb.Append("captured as project documents, call the propose_structured_documents tool: split the content into one or ");
                sb.Append("more StructuredDocuments (e.g. Stakeholder Requirements, HARA, Definitions), each with items (use item type ");
                sb.Append("\"Title\" for section headers, \"Functional Requirement\"/\"Non-Functional Requirement\" for requirements, ");
                sb.Append("\"Info\"/\"Definition\"/\"Constraint\" otherwise), and suggest the most sensible existing folder. The user confirms ");
                sb.Append("before anything is created. If the user is just chatting, reply normally without calling the tool. ");
                sb.Append("EXPLOIT THE COLUMNAR STRUCTURE: whenever the source carries structured fields beyond the default ");
                sb.Append("columns (priority, owner, verification method, status, dates, numeric limits...), declare them as ");
                sb.Append("typed extra 'columns' on the document and fill each item's 'cells' with matching values — never ");
                sb.Append("pack such data into the contents markdown.\n\n");
                sb.Append("For TABULAR data (an attached or pasted CSV/TSV/table the user wants imported) call the ");
                sb.Append("create_strdoc_table tool instead: it deterministically creates a document whose columns are typed ");
                sb.Append("attributes with one item per row — never flatten a table into narrative items with ");
                sb.Append("propose_structured_documents.\n\n");
                sb.Append("Current project structure:\n").Append(SerializeProjectTree());
            }

            if (m_jiraTools is not null)
                sb.Append(m_jiraTools.GuidanceForPrompt(projectOpen));

            AppendMenuGuidance(sb);
            AppendApplicationKnowledge(sb);
            AppendSkills(sb);
            return sb.ToString();
        }

        private static void AppendApplicationKnowledge(System.Text.StringBuilder sb)
        {
            // ToString(2) keeps only major and minor, e.g. 3.2. The value is null when there is no
            // entry assembly or version, and BuildPromptBlock then receives null.
            var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(2);
            sb.Append(PelteRa.Services.AI.ApplicationKnowledge.BuildPromptBlock(version));
        }

        private static void AppendSkills(System.Text.StringBuilder sb)
        {
            // Only enabled skills with non-blank instructions are listed; with none, no skills
            // section is added at all. Each skill is written as a skill element with its name, an
            // optional trimmed 'when' attribute, and its trimmed instructions as content.
            var active = ChatSkillSettings.Load().Skills
                .Where(s => s.Enabled && !string.IsNullOrWhiteSpace(s.Instructions))
                .ToList();
            if (active.Count == 0) return;

            sb.Append("\n\nYou have the following skills available. When the user's request matches a skill's ");
            sb.Append("\"when to use\", follow that skill's instructions precisely. If none apply, answer normally.\n");
            foreach (var skill in active)
            {
                sb.Append("\n<skill name=\"").Append(skill.Name).Append('"');
                if (!string.IsNullOrWhiteSpace(skill.When))
                    sb.Append(" when=\"").Append(skill.When.Trim()).Append('"');
                sb.Append(">\n").Append(skill.Instructions.Trim()).Append("\n</skill>");
            }
        }

        /// <summary>
        /// Lists the project as an indented tree sorted by name at each level, with folder names
        /// ending in '/'. Example: a folder Docs holding Spec.strdoc gives '- Docs/\n  -
        /// Spec.strdoc\n'. Items that are neither folder nor file are skipped.
        /// </summary>
        private string SerializeProjectTree()
        {
            var project = m_workspace?.CurrentProject;
            if (project is null) return "(no project)";

            var sb = new System.Text.StringBuilder();
            void Walk(IProjectItemContainer container, string indent, int depth)
            {
                // Depths 0 to 6 are walked, so at most seven levels appear; deeper folders are
                // still listed by name, but their contents are not.
                if (depth > 6) return;
                foreach (var item in container.Items.OrderBy(i => i.Name))
                    switch (item)
                    {
                        case IFolder folder:
                            sb.Append(indent).Append("- ").Append(item.Name).Append("/\n");
                            Walk(folder, indent + "  ", depth + 1);
                            break;
                        case IFile:
                            sb.Append(indent).Append("- ").Append(item.Name).Append('\n');
                            break;
                    }
            }
            Walk(project, string.Empty, 0);
            return sb.Length == 0 ? "(empty project)" : sb.ToString();
        }

        // ── Parsing the model's proposals ───────────────────────────────

        private List<ProposalVM> ParseProposals(AssistantTurn turn, List<string> problems)
        {
            // Proposals need an open project; without one, no tool call becomes a proposal. Every
            // create_strdoc_table call yields a table proposal, but only the first
            // propose_structured_documents call is read.
            var result = new List<ProposalVM>();
            if (m_workspace?.CurrentProject is null) return result;

            // Columnar generation: the deterministic builder path — schema first, then typed cells.
            foreach (var call in turn.ToolCalls.Where(c => c.Name == "create_strdoc_table"))
                AddTableProposal(call, result, problems);

            var proposeCall = turn.ToolCalls.FirstOrDefault(c => c.Name == "propose_structured_documents");
            if (proposeCall is null) return result;

            JsonNode root;
            // Unparsable arguments or a missing documents array leave only the table proposals,
            // without a problem line.
            try { root = JsonNode.Parse(proposeCall.ArgumentsJson); }
            catch { return result; }
            if (root?["documents"] is not JsonArray documents) return result;

            foreach (var node in documents)
            {
                if (node is not JsonObject doc)
                    continue;

                // A missing title defaults to 'Document', and a missing filename to the title.
                var title = (string)doc["title"] ?? "Document";
                var filename = (string)doc["filename"] ?? title;
                var suggestedFolder = (string)doc["suggestedFolder"];

                // Extra columns beyond the default schema (columnar documents); filled per item via "cells".
                var extraSpecs = TableStrDocBuilder.ParseColumnSpecs(doc["columns"] as JsonArray);
                // An empty column list counts as no extra columns. Invalid extra columns don't
                // drop the document: a problem line is added and the document is proposed with
                // default columns only, so its cells are ignored.
                if (extraSpecs.Count == 0) extraSpecs = null;
                else
                {
                    var colProblem = TableStrDocBuilder.ValidateColumns(extraSpecs);
                    if (colProblem is not null)
                    {
                        problems.Add($"The extra columns of “{title}” were invalid ({colProblem.TrimEnd('.')}) — proposing it with the default columns only.");
                        extraSpecs = null;
                    }
                }

                var items = new List<StrDocBuilder.DocItem>();
                var preview = new StringBuilder();
                if (extraSpecs is not null)
                    preview.Append("**Extra columns:** ").Append(string.Join(", ",
                        extraSpecs.Select(c => c.Name + " *(" + c.Type + ")*"))).Append("\n\n");
                if (doc["items"] is JsonArray arr)
                {
                    foreach (var itemNode in arr)
                    {
                        if (itemNode is not JsonObject item)
                            continue;
                        // Missing type and reqId stay null; contents defaults to empty and both
                        // flags default to false.
                        var type = (string)item["type"];
                        var reqId = (string)item["reqId"];
                        var contents = (string)item["contents"] ?? string.Empty;
                        var fusa = item["fusa"]?.GetValue<bool>() ?? false;
                        var cyber = item["cyber"]?.GetValue<bool>() ?? false;

                        // Typed cells for the document's extra columns, keyed by column name.
                        Dictionary<string, string> cells = null;
                        if (extraSpecs is not null && item["cells"] is JsonObject cellsObj)
                        {
                            cells = new(StringComparer.OrdinalIgnoreCase);
                            // Non-string cell values must not vanish silently: anything
                            // that isn't plain text is kept in its JSON form instead.
                            foreach (var (cellName, cellNode) in cellsObj)
                            {
                                // Example: {"Qty": 3, "Owner": "QA", "Tags": ["a"]} yields Qty →
                                // 3, Owner → QA and Tags → ["a"], while a JSON null yields an
                                // empty string. Keys compare case-insensitively.
                                cells[cellName] = cellNode is null ? string.Empty
                                    : cellNode is JsonValue jv
                                        ? jv.TryGetValue<string>(out var text) ? text : jv.ToJsonString().Trim('"')
                                        : cellNode.ToJsonString();
                            }
                        }

                        var level = 1;
                        // A missing or non-integer level falls back to 1 instead of failing the
                        // document.
                        try { level = item["level"]?.GetValue<int>() ?? 1; } catch { /* default */ }

                        items.Add(new StrDocBuilder.DocItem(type, reqId, contents, fusa, cyber, cells, level));

                        // In-chat preview (markdown rendered by the chat renderer).
                        if (string.Equals(type, "Title", StringComparison.OrdinalIgnoreCase))
                            preview.Append("### ").Append(contents).Append("\n\n");
                        else
                            preview.Append(string.IsNullOrWhiteSpace(reqId) ? string.Empty : $"**{reqId}** ")
                                   .Append(contents).Append("\n\n");
                    }
                }

                // Documents that end up with no items are dropped without a problem line.
                if (items.Count > 0)
                    result.Add(new ProposalVM(m_workspace, title, filename, suggestedFolder, items, preview.ToString().TrimEnd(), extraSpecs));
            }

            return result;
        }

        /// <summary>
        /// Rows listed in a table proposal's preview; any further rows are summarised as a count.
        /// </summary>
        private const int PREVIEW_ROWS = 8;

        /// <summary>Builds one table-document proposal (preview + deferred deterministic builder) or records why it is invalid.</summary>
        private void AddTableProposal(ToolCall call, List<ProposalVM> result, List<string> problems)
        {
            // Unreadable arguments add a problem line asking the model to retry, and no proposal
            // is made.
            JsonObject args;
            try { args = JsonNode.Parse(call.ArgumentsJson) as JsonObject; }
            catch { args = null; }
            if (args is null)
            {
                problems.Add("The proposed table document could not be read — please ask me to try again.");
                return;
            }

            var (rawPath, columns, rows) = TableStrDocBuilder.ParseToolArguments(args);
            // The path is normalised: backslashes become slashes, surrounding slashes and spaces
            // are trimmed, and a trailing .strdoc (any case) is removed. Example:
            // '/Imports/Components.strdoc' gives name Components and folder Imports, while a bare
            // 'Parts' gives an empty folder.
            var path = rawPath.Replace('\\', '/').Trim('/', ' ');
            if (path.EndsWith(".strdoc", StringComparison.OrdinalIgnoreCase)) path = path[..^7];
            var name = System.IO.Path.GetFileName(path);
            var folder = path[..^name.Length].Trim('/');

            var colProblem = TableStrDocBuilder.ValidateColumns(columns);
            // Only the first problem is reported: column errors, then an empty table, then a
            // missing name.
            if (colProblem is null && rows.Count == 0) colProblem = "the table has no data rows";
            if (colProblem is null && string.IsNullOrWhiteSpace(name)) colProblem = "the document needs a name";
            if (colProblem is not null)
            {
                problems.Add($"The proposed table document was invalid ({colProblem.TrimEnd('.')}) — please ask me to try again.");
                return;
            }

            // In-chat preview: column list + first rows, line breaks flattened for the markdown renderer.
            var preview = new StringBuilder();
            preview.Append("**Columns:** ").Append(string.Join(", ",
                columns.Select(c => c.Name + " *(" + c.Type + ")*"))).Append("\n\n");
            // Preview cells are flattened to one line and cut at 40 characters, keeping 37 plus an
            // ellipsis. Example with 12 rows: eight row lines, then '… and 4 more rows', then '12
            // rows total.'
            string Cell(string v)
            {
                var t = v.Replace('\r', ' ').Replace('\n', ' ').Trim();
                return t.Length > 40 ? t[..37] + "…" : t;
            }
            foreach (var row in rows.Take(PREVIEW_ROWS))
                preview.Append("- ").Append(string.Join(" · ", row.Select(Cell))).Append('\n');
            if (rows.Count > PREVIEW_ROWS) preview.Append($"- … and {rows.Count - PREVIEW_ROWS} more rows\n");
            preview.Append($"\n{rows.Count} rows total.");

            // Building is wrapped in a lambda handed to ProposalVM, so no document exists until
            // that lambda runs.
            result.Add(new ProposalVM(m_workspace, name, folder,
                f => new TableStrDocBuilder(f).Build(name, columns, rows),
                preview.ToString()));
        }

        // ── Attachments ─────────────────────────────────────────────────

        private static (string Text, List<ChatAttachment> ApiAttachments) PrepareSend(
            string userMessage, IReadOnlyList<AttachmentVM> attachments)
        {
            // Splits attachments for a provider request: images and PDFs sent natively become API
            // attachments, and text attachments are appended to the message under a '[File: name]'
            // header. Example: 'check this' with notes.txt and a.png gives 'check this\n\n[File:
            // notes.txt]\n…' plus one image attachment. An attachment flagged as none of these is
            // dropped.
            var apiAttachments = new List<ChatAttachment>();
            var textPayload = new StringBuilder(userMessage);

            foreach (var a in attachments)
            {
                if (a.IsImage || a.IsPdf)
                    apiAttachments.Add(new ChatAttachment(a.MediaType, a.Base64Data, a.FileName));
                else if (a.IsText)
                    textPayload.Append("\n\n[File: ").Append(a.FileName).Append("]\n").Append(a.TextContent);
            }
            return (textPayload.ToString(), apiAttachments);
        }

        /// <summary>
        /// Matching is exact and case-sensitive; any other string, including null, maps to
        /// ProviderKind.OpenAi.
        /// </summary>
        private static ProviderKind ResolveKind(string kind) => kind switch
        {
            "mock" => ProviderKind.Mock,
            "demo" => ProviderKind.Demo,
            "anthropic" => ProviderKind.Anthropic,
            _ => ProviderKind.OpenAi,
        };

        /// <summary>
        /// The first call after a project change starts a background scan and returns with no
        /// popup. The scan's continuation runs on the UI context, stores the list and calls back in
        /// with the latest query. Later calls filter in memory by case-insensitive substring of the
        /// relative path, show at most 50 matches, preselect the first, and open the popup only
        /// when something matched. An empty query lists the first 50 files.
        /// </summary>
        public void FilterFileSuggest(string query)
        {
            if (m_workspace?.CurrentProject is null) { CancelFileSuggest(); return; }

            if (m_projectFiles is null)
            {
                m_lastSuggestQuery = query;
                if (!m_scanningFiles)
                {
                    m_scanningFiles = true;
                    var root = m_workspace.CurrentProject.ContainerFullPath;
                    Task.Run(() => ScanProjectFiles(root))
                        .ContinueWith(t =>
                        {
                            m_projectFiles = t.Result;
                            m_scanningFiles = false;
                            FilterFileSuggest(m_lastSuggestQuery);   // refilter with the latest text
                        }, TaskScheduler.FromCurrentSynchronizationContext());
                }
                return;
            }

            var matches = string.IsNullOrEmpty(query)
                ? (IEnumerable<FileRef>)m_projectFiles
                : m_projectFiles.Where(f => f.Relative.Contains(query, StringComparison.OrdinalIgnoreCase));

            FileSuggestions.Clear();
            foreach (var f in matches.Take(50))
                FileSuggestions.Add(f);

            SelectedFileSuggestion = FileSuggestions.FirstOrDefault();
            IsFileSuggestOpen = FileSuggestions.Count > 0;
        }

        // Runs off the UI thread: enumerating and testing every path of the whole tree is
        // the expensive part; noise and excluded paths are skipped.
        private static List<FileRef> ScanProjectFiles(string root)
        {
            // Enumerates recursively, skipping inaccessible entries, noise paths and excluded
            // paths. The result is sorted case-insensitively by relative path, and a blank or
            // missing root gives an empty list.
            var all = new List<FileRef>();
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return all;

            const int cap = 4000;                      // keep the popup and matching snappy
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
            var n = 0;
            foreach (var path in Directory.EnumerateFiles(root, "*", options))
            {
                var relative = Path.GetRelativePath(root, path);
                if (ProjectScanFilter.IsNoisePath(relative) || ProjectExclusions.IsExcludedOrUnder(root, relative)) continue;
                // n counts kept files and is tested before it is incremented, so exactly 4000
                // files are added before the loop breaks; skipped paths don't count.
                if (n++ >= cap) break;
                all.Add(new FileRef(relative, path));
            }

            all.Sort((a, b) => string.Compare(a.Relative, b.Relative, StringComparison.OrdinalIgnoreCase));
            return all;
        }

        /// <summary>
        /// Closes the popup and drops the suggestions but keeps the cached file list for the next
        /// filter.
        /// </summary>
        public void CancelFileSuggest()
        {
            IsFileSuggestOpen = false;
            FileSuggestions.Clear();
            SelectedFileSuggestion = null;
        }

        /// <summary>
        /// Each chosen file goes through AddAttachmentFromPath, so the size, vision and decoding
        /// rules apply per file; a cancelled dialog attaches nothing.
        /// </summary>
        private void OnUploadContext()
        {
            var dlg = new OpenFileDialog
            {
                Title = "Select files to attach",
                Multiselect = true,
                Filter = "All Supported|*.docx;*.doc;*.xlsx;*.strdoc;*.png;*.jpg;*.jpeg;*.gif;*.webp;*.pdf;*.txt;*.md;*.sfit;*.sfmea;*.fta;*.xml;*.json;*.csv;*.log;*.yaml;*.yml;*.html;*.css;*.js;*.ts;*.sql;*.py;*.java;*.cpp;*.h;*.cfg;*.ini;*.bat;*.sh;*.ps1|" +
                         "Office documents|*.docx;*.doc;*.xlsx|Images|*.png;*.jpg;*.jpeg;*.gif;*.webp|PDF|*.pdf|" +
                         "Assessment artefacts|*.sfit;*.sfmea;*.fta;*.strdoc|Text Files|*.txt;*.md;*.cs;*.xml;*.json;*.csv;*.log|All Files|*.*",
            };
            if (dlg.ShowDialog() != true) return;
            foreach (var filePath in dlg.FileNames)
                AddAttachmentFromPath(filePath, Path.GetFileName(filePath));
        }

        /// <summary>
        /// Writes the repaired document from a code block over the repair target once the user
        /// confirms. It follows the same sequence as the propose_file_edits card: backup when a
        /// project root is known, temp file with a UTF-8 BOM, delete, move. It then reloads the
        /// project and posts a chat note. A failure shows a dialog and adds no message.
        /// </summary>
        private void ApplyRepairedContent(string content)
        {
            var target = RepairTargetPath;
            if (target is null) return;
            var name = IOPath.GetFileName(target);
            if (!Dialogs.Confirm(
                    $"Replace the content of '{name}' with the corrected version?\n\nThe current file is backed up first — restore it any time from Check & Repair or the File History pane.",
                    "Apply repaired document"))
                return;

            try
            {
                if (RepairProjectRoot is not null && System.IO.File.Exists(target))
                    ProjectFileSandbox.BackUp(RepairProjectRoot, target);
                var temp = target + ".tmp-" + Guid.NewGuid().ToString("N");
                System.IO.File.WriteAllText(temp, content, new System.Text.UTF8Encoding(true));
                if (System.IO.File.Exists(target)) System.IO.File.Delete(target);
                System.IO.File.Move(temp, target);
                m_workspace?.ReloadCurrentProject();
                StatusMessage = $"Applied the corrected content to {name} (backup taken).";
                Messages.Add(new ChatMessageVM
                {
                    IsFromUser = false,
                    Text = $"_Applied the corrected content to **{name}**. The previous content was backed up "
                           + "and the project reloaded — undo any time via Check & Repair → Restore, or the File History pane._",
                });
            }
            catch (Exception ex)
            {
                Dialogs.Notify($"Could not apply the content:\n{ex.Message}", "Apply repaired document", UserDialogSeverity.Error);
            }
        }

        /// <summary>
        /// Attaches the file's raw text inside an xml fence, skipping the decoding
        /// AddAttachmentFromPath would do; no size limit is checked here. Its remove command
        /// removes only this attachment.
        /// </summary>
        public void AddRawTextAttachment(string filePath, string displayName)
        {
            try
            {
                var attachment = new AttachmentVM
                {
                    FileName = displayName, FilePath = filePath, IsText = true,
                    TextContent = $"(raw contents of {displayName})\n\n```xml\n{System.IO.File.ReadAllText(filePath)}\n```",
                };

                attachment.RemoveCommand = new DelegateCommand(() =>
                {
                    Attachments.Remove(attachment);
                    OnPropertyChanged(nameof(HasAttachments));
                    (SendMessageCommand as DelegateCommand)?.RaiseCanExecuteChanged();
                });

                Attachments.Add(attachment);
                OnPropertyChanged(nameof(HasAttachments));
                (SendMessageCommand as DelegateCommand)?.RaiseCanExecuteChanged();
            }
            catch (Exception ex)
            {
                Dialogs.Notify($"Error reading file '{displayName}':\n{ex.Message}", "Error", UserDialogSeverity.Error);
            }
        }

        /// <summary>
        /// The size limit is checked before reading. The kind is chosen by extension, in order:
        /// image (refused only when the model is known to lack vision), .pdf, .docx, .doc, .csv,
        /// .xlsx, then assessment artefact, with everything else read as plain text. Any read or
        /// decode failure shows an error and attaches nothing.
        /// </summary>
        public void AddAttachmentFromPath(string filePath, string displayName)
        {
            try
            {
                var info = new FileInfo(filePath);
                if (info.Length > MAX_FILE_SIZE_BYTES)
                {
                    Dialogs.Notify($"File '{displayName}' exceeds the 5 MB limit and was not attached.", "File Too Large", UserDialogSeverity.Warning);
                    return;
                }

                var ext = info.Extension.ToLowerInvariant();
                var attachment = new AttachmentVM { FileName = displayName, FilePath = filePath };

                if (IMAGE_EXTENSIONS.Contains(ext))
                {
                    if (CurrentModelSupportsVision() == false)
                    {
                        Dialogs.Notify(
                            $"The selected model does not support image input, so '{displayName}' was not attached."
                            + "\n\nPick a vision-capable model in Tools → Settings… (look for the “👁 vision” marker), then attach the image again.",
                            "Model can't read images", UserDialogSeverity.Warning);
                        return;
                    }
                    attachment.IsImage = true;
                    attachment.MediaType = GetImageMediaType(ext);
                    attachment.Base64Data = Convert.ToBase64String(System.IO.File.ReadAllBytes(filePath));
                }
                else if (ext == ".pdf")
                {
                    // PDF input: text-extractable documents can be sent as text (any model,
                    // no per-provider document API). Scanned/image-only PDFs have no text
                    // layer and ride along as real documents instead.
                    var pdfText = TryExtractPdfText(filePath);
                    // Twenty or more characters of extracted text count as a text layer, so the
                    // PDF goes as text to any model. Shorter results, including a failed
                    // extraction, send the file itself as base64 application/pdf.
                    if (pdfText.Length >= 20)
                    {
                        attachment.IsText = true;
                        attachment.TextContent = $"(extracted from {displayName})\n\n{pdfText}";
                    }
                    else
                    {
                        attachment.IsPdf = true;
                        attachment.MediaType = "application/pdf";
                        attachment.Base64Data = Convert.ToBase64String(System.IO.File.ReadAllBytes(filePath));
                    }
                }
                else if (ext == ".docx")
                {
                    attachment.IsText = true;
                    // Embedded images of .docx and .xlsx files become hidden linked attachments,
                    // and a note about them is appended to the extracted text.
                    attachment.TextContent = $"(extracted from {displayName})\n\n{DocxTextExtractor.Extract(filePath)}"
                        + AttachEmbeddedImages(filePath, displayName, attachment);
                }
                else if (ext == ".doc") // legacy binary Word format
                {
                    attachment.IsText = true;
                    attachment.TextContent = $"(extracted from {displayName})\n\n{DocTextExtractor.Extract(filePath)}";
                }
                else if (ext == ".csv")
                {
                    attachment.IsText = true;
                    attachment.TextContent = $"(decoded CSV from {displayName})\n\n```json\n{CsvCodec.ToJson(filePath)}\n```";
                }
                else if (ext == ".xlsx")
                {
                    attachment.IsText = true;
                    attachment.TextContent = $"(decoded workbook from {displayName})\n\n```json\n{XlsxCodec.ToJson(filePath)}\n```"
                        + AttachEmbeddedImages(filePath, displayName, attachment);
                }
                else if (AssessmentArtifactJson.IsArtifact(filePath))
                {
                    var decoded = AssessmentArtifactJson.Decode(filePath);
                    attachment.IsText = true;
                    attachment.TextContent =
                        $"(decoded {decoded.Kind} from {displayName}, {decoded.Count} {decoded.Unit}(s))\n\n```json\n{decoded.Json}\n```";
                }
                else
                {
                    attachment.IsText = true;
                    attachment.TextContent = System.IO.File.ReadAllText(filePath);
                }

                // Removing the visible attachment also removes its hidden linked images, so images
                // from a removed document are not sent.
                attachment.RemoveCommand = new DelegateCommand(() =>
                {
                    Attachments.Remove(attachment);
                    foreach (var linked in attachment.Linked) Attachments.Remove(linked);
                    OnPropertyChanged(nameof(HasAttachments));
                    (SendMessageCommand as DelegateCommand)?.RaiseCanExecuteChanged();
                });

                Attachments.Add(attachment);
                OnPropertyChanged(nameof(HasAttachments));
                (SendMessageCommand as DelegateCommand)?.RaiseCanExecuteChanged();
            }
            catch (Exception ex)
            {
                Dialogs.Notify($"Error reading file '{displayName}':\n{ex.Message}", "Error", UserDialogSeverity.Error);
            }
        }

        /// <summary>Whether the selected model can read images; null when the model id is unknown to the catalog.</summary>
        private static bool? CurrentModelSupportsVision()
        {
            // Mock returns null (unknown), as does any failure. Callers refuse images only on an
            // explicit false, so in both cases images are allowed.
            try
            {
                var s = LlmProviderSettings.Load();
                var kind = ResolveKind(s.ProviderKind);
                if (kind == ProviderKind.Mock) return null;
                return ModelCapabilities.SupportsVision(
                    ModelCatalog.HostKey(kind, string.IsNullOrWhiteSpace(s.BaseUrl) ? null : s.BaseUrl.Trim()),
                    s.Model ?? string.Empty);
            }
            catch { return null; }
        }

        // ── Usage & cost estimates ──────────────────────────────────────

        private long m_sessionInputTokens, m_sessionOutputTokens;

        /// <summary>
        /// Text built from the totals in m_sessionInputTokens and m_sessionOutputTokens. Nothing
        /// resets those totals, including Clear chat, and they grow with each turn that reports
        /// usage.
        /// </summary>
        private string m_sessionUsageText = string.Empty;

        /// <summary>Running session total shown at the bottom of the chat.</summary>
        public string SessionUsageText
        {
            get => m_sessionUsageText;
            private set
            {
                if (string.Equals(m_sessionUsageText, value, StringComparison.Ordinal))
                    return;

                m_sessionUsageText = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Turns reporting neither count are skipped, and a missing count is treated as zero. The
        /// cost is recomputed from the running totals at the current model's prices rather than
        /// summed per turn, so changing models reprices the whole session.
        /// </summary>
        private void AccumulateSessionUsage(LlmUsage usage)
        {
            if (usage is not { } u || (u.InputTokens is null && u.OutputTokens is null)) return;

            m_sessionInputTokens += u.InputTokens ?? 0;
            m_sessionOutputTokens += u.OutputTokens ?? 0;

            var cost = EstimateCostUsd(m_sessionInputTokens, m_sessionOutputTokens);
            SessionUsageText = $"Session: {Compact(m_sessionInputTokens)} in / {Compact(m_sessionOutputTokens)} out"
                              + (cost is { } c ? $" · ≈ ${c:0.00##}" : string.Empty);
            OnPropertyChanged(nameof(SessionUsageText));
        }

        /// <summary>Caption under an answer, e.g. "9.9K in / 127 out · ≈ $0.004" (null when the turn reported no tokens).</summary>
        private static string FormatTurnUsage(LlmUsage usage)
        {
            // Example: 9,900 in and 127 out, at prices of 3 and 15 per million, gives '9,900 in /
            // 127 out · ≈ $0.0316' in an English culture. The cost part is omitted when no price
            // is known.
            if (usage is null || (usage.InputTokens is null && usage.OutputTokens is null)) return null;

            var input = usage.InputTokens ?? 0;
            var output = usage.OutputTokens ?? 0;
            var cost = EstimateCostUsd(input, output);
            return $"{input:N0} in / {output:N0} out" + (cost is { } c ? $" · ≈ ${c:0.00##}" : string.Empty);
        }

        /// <summary>Best-effort cost from the curated price table; null for local/unknown models (never guessed).</summary>
        private static decimal? EstimateCostUsd(long inputTokens, long outputTokens)
        {
            // Prices are per million tokens: (in × input price + out × output price) / 1,000,000.
            // Example: 10,000 input tokens at 3 per million cost 0.03. Mock returns 0; a missing
            // price entry or any exception returns null.
            try
            {
                var s = LlmProviderSettings.Load();
                var kind = ResolveKind(s.ProviderKind);
                if (kind == ProviderKind.Mock) return 0m;
                var host = ModelCatalog.HostKey(kind, string.IsNullOrWhiteSpace(s.BaseUrl) ? null : s.BaseUrl.Trim());
                if (ModelPricing.Lookup(host, s.Model ?? string.Empty) is not { } price) return null;
                return ((decimal)inputTokens * price.Input + (decimal)outputTokens * price.Output) / 1_000_000m;
            }
            catch { return null; }
        }

        private string m_sendEstimateText = string.Empty;

        /// <summary>Live estimate under the input box: tokens (and cost) the next send would cost.</summary>
        public string SendEstimateText
        {
            get => m_sendEstimateText;
            private set
            {
                if (string.Equals(m_sendEstimateText, value, StringComparison.Ordinal))
                    return;

                m_sendEstimateText = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Adds up the characters of the typed text, every chat message (user turns by what was
        /// sent), each text attachment, and 1600 for each media attachment, then estimates 3000 +
        /// chars/4 tokens. Example: 2,000 characters give 3,500 tokens, shown as 'next send ≈ 3.5K
        /// tok'. The cost is shown only when positive, and a warning is added once the estimate
        /// exceeds the context budget.
        /// </summary>
        private void UpdateSendEstimate()
        {
            long chars = UserInput?.Length ?? 0;
            foreach (var message in Messages)
                chars += message.IsFromUser ? (message.SentText ?? message.Text)?.Length ?? 0 : message.Text?.Length ?? 0;
            
            foreach (var attachment in Attachments)
                chars += attachment.IsText ? attachment.TextContent.Length : 1600; // media: ~one image pad

            var tokens = 3000 + chars / 4;
            var cost = EstimateCostUsd(tokens, 0);
            var warn = tokens > ContextBudgetTokens() ? "  ⚠ over the model's limit — older messages will be left out" : string.Empty;
            SendEstimateText = $"next send ≈ {Compact(tokens)} tok" + (cost is > 0 ? $" (~${cost:0.00##})" : string.Empty) + warn;
            OnPropertyChanged(nameof(SendEstimateText));
        }

        /// <summary>
        /// The budget is the model's context window minus 24,000 tokens, never below 16,000.
        /// Example: a 200,000-token window gives 176,000, and a 32,000-token window gives 16,000.
        /// Any failure gives 104,000.
        /// </summary>
        private static long ContextBudgetTokens()
        {
            try
            {
                var s = LlmProviderSettings.Load();
                var window = ModelCapabilities.ContextWindowTokens(CurrentHost(), s.Model ?? string.Empty);
                return Math.Max(16_000L, window - 24_000L); // headroom for the reply + overheads
            }
            catch { return 104_000L; }
        }

        /// <summary>Token estimate for one turn (4 chars/token; images ≈ a 1600-token pad).</summary>
        internal static long EstimateMessageTokens(ChatMessage message)
        {
            // Example: 2,000 characters of text plus a PNG whose base64 is 40,000 characters
            // (30,000 bytes) gives 500 + 7,500 = 8,000 tokens; a small image still counts as
            // 1,600.
            long tokens = (message.Text?.Length ?? 0) / 4;
            if (message.Attachments is { } atts)
            {
                foreach (var a in atts)
                    tokens += Math.Max(1600, (a.Base64Data?.Length ?? 0) * 3L / 4 / 4);
            }
            return tokens;
        }

        /// <summary>Drops the oldest non-system turns until the estimate fits the budget; returns how many were dropped.</summary>
        internal static int TrimToContextBudget(List<ChatMessage> messages, long budget)
        {
            // Index 0 is the system prompt and the last entry is the current message. Each pass
            // removes index 1, the oldest remaining turn, and the loop stops when the total fits
            // or only those two remain. The list is changed in place.
            var total = messages.Sum(EstimateMessageTokens);
            var dropped = 0;
            while (total > budget && messages.Count > 2) // keep the system prompt and the latest turns
            {
                total -= EstimateMessageTokens(messages[1]);
                messages.RemoveAt(1);
                dropped++;
            }
            return dropped;
        }

        /// <summary>
        /// Example: 950 → '950', 1,500 → '1.5K', 12,040 → '12K', 2,340,000 → '2.3M'. The K and M
        /// forms use the current culture's decimal separator; only the plain form is invariant.
        /// </summary>
        private static string Compact(long tokens) => tokens switch
        {
            >= 1_000_000 => $"{tokens / 1_000_000d:0.#}M",
            >= 1_000 => $"{tokens / 1_000d:0.#}K",
            _ => tokens.ToString(CultureInfo.InvariantCulture),
        };

        /// <summary>
        /// Host key for model lookups, built from the provider kind and the trimmed base URL; empty
        /// on any failure.
        /// </summary>
        private static string CurrentHost()
        {
            try
            {
                var s = LlmProviderSettings.Load();
                return ModelCatalog.HostKey(ResolveKind(s.ProviderKind),
                    string.IsNullOrWhiteSpace(s.BaseUrl) ? null : s.BaseUrl.Trim());
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Extracts embedded images from a .docx / .xlsx attachment, filters them by
        /// the active provider's documented upload limits, and attaches the survivors
        /// as hidden image attachments (they travel with the send, never render as
        /// chips). Returns a note for the extracted text; without vision the note says
        /// the images were not sent.
        /// </summary>
        private string AttachEmbeddedImages(string filePath, string docName, AttachmentVM parent)
        {
            // Only .docx/.xlsx containers are handled; extraction failures and documents without
            // images add no note. Without vision the images are counted in the note but not
            // attached. Otherwise each image is checked against the host's limits for image count,
            // single-image size and total image bytes, counting images already queued. Example:
            // with a 20-image limit and 18 queued, 2 of 5 small images are attached and 3 omitted.
            if (!DocumentImageExtractor.IsSupportedContainer(filePath)) return string.Empty;

            IReadOnlyList<DocumentImageExtractor.EmbeddedImage> images;
            try { images = DocumentImageExtractor.Extract(filePath); }
            catch { return string.Empty; }                      // never break attach on exotic files
            if (images.Count == 0) return string.Empty;

            if (CurrentModelSupportsVision() == false)
                return $"\n\n_({images.Count} embedded image(s) not sent — the selected model has no vision.)_";

            var limits = LlmUploadLimits.For(CurrentHost());
            var existingImages = Attachments.Count(a => a.IsImage);
            var existingBytes = Attachments.Where(a => a.IsImage).Sum(a => RawBytesFromBase64(a.Base64Data));
            var added = 0;
            var omitted = 0;
            foreach (var img in images)
            {
                var overCount = existingImages + added >= limits.MaxImages;
                var overSingle = img.Data.Length > limits.MaxImageBytes;
                var overTotal = existingBytes + img.Data.Length > limits.MaxTotalImageBytes;
                if (overCount || overSingle || overTotal) { omitted++; continue; }

                var att = new AttachmentVM
                {
                    FileName = docName + " ▸ " + img.Name,
                    IsImage = true, IsHidden = true, MediaType = img.MediaType,
                    Base64Data = Convert.ToBase64String(img.Data),
                };
                parent.Linked.Add(att);          // invisible; travels with / leaves with the document
                Attachments.Add(att);     // sent with the next request
                existingBytes += img.Data.Length;
                added++;
            }

            // Example note: 3 attached and 1 omitted gives '(3 embedded image(s) attached for the
            // model to view; 1 omitted over upload limits.)'.
            return added == 0 ? (omitted > 0 ? $"\n\n_({omitted} embedded image(s) omitted — over the provider's upload limits.)_" : string.Empty)
                              : $"\n\n_({added} embedded image(s) attached for the model to view" + (omitted > 0 ? $"; {omitted} omitted over upload limits.)_" : ".)_");
        }

        /// <summary>Raw byte length of an attachment's base64 string (padding-aware).</summary>
        private static long RawBytesFromBase64(string b64)
        {
            // Every four base64 characters carry three bytes, less the '=' padding. Example:
            // 'TWE=' is four characters with one pad, giving 2 bytes.
            if (string.IsNullOrEmpty(b64)) return 0;
            var pad = b64.Length >= 2 && b64[^1] == '=' ? (b64[^2] == '=' ? 2 : 1) : 0;
            return (b64.Length / 4L) * 3 - pad;
        }

        /// <summary>
        /// Best-effort text layer of a PDF; empty when the file can't be parsed here
        /// (encrypted, corrupt, unknown filters) or carries no text — callers fall
        /// back to attaching the PDF as a native document.
        /// </summary>
        private static string TryExtractPdfText(string filePath)
        {
            // Returns the trimmed text layer, or empty on any exception; AddAttachmentFromPath
            // compares its length with 20.
            try { return PdfTextExtractor.Extract(filePath).Trim(); }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Called only for extensions in IMAGE_EXTENSIONS, each of which has an entry; the fallback
        /// covers any other input.
        /// </summary>
        private static string GetImageMediaType(string ext) => ext switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            _ => "application/octet-stream",
        };

        /// <summary>
        /// After confirmation, removes every message and attachment, hidden images included, then
        /// posts the cleared notice, so the next ordinary turn sends no earlier history. The repair
        /// target and the maintenance session are left as they are.
        /// </summary>
        private void OnClearChat()
        {
            if (!Dialogs.Confirm("Are you sure you want to clear the chat history?", "Clear Chat"))
                return;

            Messages.Clear();
            Attachments.Clear();
            OnPropertyChanged(nameof(HasAttachments));
            Messages.Add(new ChatMessageVM
            {
                Text = ClearedText,
                IsFromUser = false,
                Timestamp = DateTime.Now
            });
        }

        /// <summary>
        /// Writes the snippet as UTF-8 to the chosen path and remembers that folder both in memory
        /// and in stored settings for the next save dialog. A failure while writing or saving
        /// settings shows an error.
        /// </summary>
        private void SaveGeneratedFile(string suggestedFileName, string content)
        {
            var dlg = new SaveFileDialog
            {
                FileName = suggestedFileName,
                InitialDirectory = m_lastDownloadFolder,
                Filter = "All Files (*.*)|*.*"
            };

            if (dlg.ShowDialog() != true) return;

            try
            {
                System.IO.File.WriteAllText(dlg.FileName, content, Encoding.UTF8);
                m_lastDownloadFolder = Path.GetDirectoryName(dlg.FileName) ?? m_lastDownloadFolder;

                var settings = ClaudeSettings.Load();
                settings.LastDownloadFolder = m_lastDownloadFolder;
                settings.Save();

                StatusMessage = "File saved: " + Path.GetFileName(dlg.FileName);
            }
            catch (Exception ex)
            {
                Dialogs.Notify("Error saving file:\n" + ex.Message, "Error", UserDialogSeverity.Error);
            }
        }

        /// <summary>
        /// The format follows the extension picked or typed: .docx and .pdf go through their
        /// writers with the Markdown text, and anything else is saved as UTF-8 text. The default
        /// name carries the local date and time.
        /// </summary>
        private void SaveMessageAs(string messageText)
        {
            var dlg = new SaveFileDialog
            {
                FileName = $"ai_response_{DateTime.Now:yyyyMMdd_HHmmss}.md",
                InitialDirectory = m_lastDownloadFolder,
                Filter = "Markdown (*.md)|*.md|Word document (*.docx)|*.docx|PDF document (*.pdf)|*.pdf"
                         + "|Text (*.txt)|*.txt|All Files (*.*)|*.*",
                DefaultExt = ".md",
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                switch (Path.GetExtension(dlg.FileName).ToLowerInvariant())
                {
                    case ".docx":
                        DocxWriter.Save(dlg.FileName, messageText);
                        break;
                    case ".pdf":
                        MarkdownPdfWriter.Save(dlg.FileName, messageText);
                        break;
                    default:
                        System.IO.File.WriteAllText(dlg.FileName, messageText, Encoding.UTF8);
                        break;
                }

                m_lastDownloadFolder = Path.GetDirectoryName(dlg.FileName) ?? m_lastDownloadFolder;
                var settings = ClaudeSettings.Load();
                settings.LastDownloadFolder = m_lastDownloadFolder;
                settings.Save();

                StatusMessage = "Message saved: " + Path.GetFileName(dlg.FileName);
            }
            catch (Exception ex)
            {
                Dialogs.Notify("Error saving message:\n" + ex.Message, "Error", UserDialogSeverity.Error);
            }
        }

        /// <summary>
        /// Jira tools for the chat when the feature is licensed, the project is bound to a
        /// Jira site with stored credentials, and assistant access is enabled; otherwise null.
        /// </summary>
        private JiraChatTools TryBuildJiraTools(IProject project, Action<PendingFileChange> stage)
        {
            // Returns null unless all of these hold: the integration feature is enabled, the
            // project has a stored binding, credentials exist for the binding's host, and
            // assistant access is not Off. Any exception also gives null, so a broken
            // configuration simply means no tools. The client factory builds a new client with the
            // stored credentials on each call.
            try
            {
                if (!m_featureManager.IsJiraIntegrationEnabled)
                    return null;

                var binding = JiraProjectBinding.Load(project.ContainerFullPath);
                var host = binding is null ? null : JiraCredentialService.HostOf(binding.BaseUrl);
                (string, string)? credentials = host is not null ? new JiraCredentialService().Get(host) : null;
                if (binding is null || credentials is null)
                    return null;

                var access = JiraAssistantSettings.Load().Access;
                if (access == JiraAssistantAccess.Off)
                    return null;

                var (email, token) = credentials.Value;
                return new JiraChatTools(project, binding,
                    () => new JiraClient(binding.BaseUrl, email, token), access, stage);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Extensions sent as native images; GetImageMediaType maps each one to a media type. The
        /// set ignores case, and AddAttachmentFromPath lowercases the extension as well.
        /// </summary>
        private static readonly HashSet<string> IMAGE_EXTENSIONS = new(StringComparer.OrdinalIgnoreCase)
        {
            ".png", ".jpg", ".jpeg", ".gif", ".webp"
        };

        /// <summary>
        /// The canon create-new tool for TABULAR data (CSV settings/assumptions imports):
        /// columns become typed attributes (Selection inferred from the data), one item
        /// per row — built deterministically, never hand-generated.
        /// </summary>
        private static readonly ToolSpec CreateTableDocumentTool = new(
            Name: "create_strdoc_table",
            Description:
            "Create a NEW StructuredDocument with a CUSTOM typed column schema from tabular data — use THIS "
            + "(never propose_structured_documents, never raw XML) when the user imports CSV/TSV/tabular data. "
            + "Each column becomes a real typed attribute and each row an item, built deterministically and " 
            + "shown to the user for confirmation. Column types: PlainText, RichText (markdown cells), Integer, Real, Boolean, "
            + "DateTime (ISO 8601 or yyyy-MM-dd HH:mm), Selection (omit 'choices' — they are derived from the data), "
            + "Computed (needs 'expression', e.g. \"[Qty] * [Unit cost]\"; its cells are derived live, so pass empty strings).",
            ParametersSchema:
            "{\r\n" +
            "              \"type\": \"object\",\r\n" +
            "              \"properties\": {\r\n" +
            "                \"path\": { \"type\": \"string\", \"description\": \"Project-relative name for the new document, WITHOUT extension (e.g. \\\"Imports/Components\\\").\" },\r\n" +
            "                \"columns\": {\r\n" +
            "                  \"type\": \"array\",\r\n" +
            "                  \"items\": {\r\n" +
            "                    \"type\": \"object\",\r\n" +
            "                    \"properties\": {\r\n" +
            "                      \"name\": { \"type\": \"string\" },\r\n" +
            "                      \"type\": { \"type\": \"string\", \"description\": \"PlainText | RichText | Integer | Real | Boolean | DateTime | Selection | Computed\" },\r\n" +
            "                      \"choices\": { \"type\": \"array\", \"items\": { \"type\": \"string\" } },\r\n" +
            "                      \"maxLength\": { \"type\": \"integer\" },\r\n" +
            "                      \"expression\": { \"type\": \"string\" }\r\n" +
            "                    },\r\n" +
            "                    \"required\": [\"name\", \"type\"]\r\n" +
            "                  }\r\n" +
            "                },\r\n" +
            "                \"rows\": {\r\n" +
            "                  \"type\": \"array\",\r\n" +
            "                  \"items\": { \"type\": \"array\", \"items\": { \"type\": \"string\" }, \"description\": \"Cell strings matching the column order.\" }\r\n" +
            "                }\r\n" +
            "              },\r\n" +
            "              \"required\": [\"path\", \"columns\", \"rows\"]\r\n" +
            "            }");

        /// <summary>
        /// Narrow, consent-aware change tool offered to the ordinary chat:
        /// the model proposes exact replacements for the attached repair
        /// target; the app verifies each one occurs exactly once, stages ONE
        /// approval card, and backs the file up before writing.
        /// </summary>
        private static readonly ToolSpec ProposeFileEditsTool = new(
            Name: "propose_file_edits",
            Description:
            "Propose exact, minimal find/replace edits to the broken document under repair. Each 'find' " +
            "must be an EXACT substring occurring exactly once in the current file (include enough " +
            "surrounding context to make it unique); 'replace' is its full replacement. The user sees " +
            "one approval card listing the edits; approving backs the file up and modifies it atomically. " +
            "ALWAYS use this instead of pasting the corrected document into the chat.",
            ParametersSchema:
            "{ \"type\": \"object\", \"properties\": { " +
            "\"summary\": { \"type\": \"string\", \"description\": \"One sentence describing the repair.\" }, " +
            "\"edits\": { \"type\": \"array\", \"minItems\": 1, \"items\": { \"type\": \"object\", \"properties\": { " +
            "\"find\": { \"type\": \"string\" }, \"replace\": { \"type\": \"string\" } }, \"required\": [ \"find\", \"replace\" ] } } }, " +
            "\"required\": [ \"edits\" ] }");

        /// <summary>
        /// Schema for ui_action: the enum limits the action names the model may send, and target is
        /// optional. ChatUiActions.Execute performs the action, and ordinary chat offers this spec
        /// only when a workspace exists.
        /// </summary>
        private static readonly ToolSpec UiActionToolSpec = new(
            Name: "ui_action",
            Description:
            "Perform a user-interface action in the application. Actions: 'highlight_menu' (target: a "
            + "path from the menu catalog, e.g. 'File > Open Project' — briefly spotlights the entry so "
            + "the user sees where it lives; works for every entry), 'invoke_menu' (target: a catalog "
            + "path — clicks the entry for the user; entries marked [highlight only] or [disabled right "
            + "now] are refused), 'show_pane' / 'hide_pane' (target: project | errors | todo | "
            + "traceability | versions), 'open_document' (target: project-relative path or file name of "
            + "a project document), 'open_configuration' (configuration dialog of the active document), "
            + "'export_pdf' (PDF export dialog of the active document), 'open_license_management' (the "
            + "license dialog). Destructive entries and every Assessment or AI function cannot be "
            + "invoked: highlight them and explain the manual steps instead.",
            ParametersSchema:
            "{ \"type\": \"object\", \"properties\": { " +
            "\"action\": { \"type\": \"string\", \"enum\": [ \"highlight_menu\", \"invoke_menu\", \"show_pane\", " +
            "\"hide_pane\", \"open_document\", \"open_configuration\", \"export_pdf\", \"open_license_management\" ] }, " +
            "\"target\": { \"type\": \"string\", \"description\": \"Menu path, pane name or document path; omit for dialog actions.\" } }, " +
            "\"required\": [ \"action\" ] }");

        /// <summary>
        /// The tool the ordinary-chat path offers the model. Non-mutating: it only returns the
        /// structure the assistant intends to create, which the pane then shows as an approval
        /// card for the user — nothing is added to the project here, so no document or item is
        /// created without the user confirming.
        /// </summary>
        private static readonly ToolSpec ProposeDocumentsTool = new(
            Name: "propose_structured_documents",
            Description:
            "Propose one or more StructuredDocuments to add to the open project, extracted from the user's " +
            "content. Each document has a title, an optional filename, a suggested existing folder " +
            "(project-relative path), and an ordered list of items. StructuredDocuments are COLUMNAR: besides " +
            "the default columns (type, reqId, contents, fusa, cyber) a document may declare EXTRA typed " +
            "columns via 'columns' (PlainText, RichText, Integer, Real, Boolean, Selection — omit 'choices' to derive them from the data —, Computed with an 'expression' like \"[Limit] - [Measured]\"), " +
            "filled per item through 'cells' (column name → string value). Use them for every structured field " +
            "the source carries (priority, owner, verification method, dates, numeric limits, status...) " +
            "instead of packing such data into the contents markdown.",
            ParametersSchema:
            "{\r\n" +
            "              \"type\": \"object\",\r\n" +
            "              \"properties\": {\r\n" +
            "                \"documents\": {\r\n" +
            "                  \"type\": \"array\",\r\n" +
            "                  \"items\": {\r\n" +
            "                    \"type\": \"object\",\r\n" +
            "                    \"properties\": {\r\n" +
            "                      \"title\": { \"type\": \"string\" },\r\n" +
            "                      \"filename\": { \"type\": \"string\", \"description\": \"File name without path or extension.\" },\r\n" +
            "                      \"suggestedFolder\": { \"type\": \"string\", \"description\": \"Project-relative folder path for the document, or empty for the project root.\" },\r\n" +
            "                      \"columns\": {\r\n" +
            "                        \"type\": \"array\",\r\n" +
            "                        \"description\": \"EXTRA typed columns beyond the default schema, filled per item via 'cells'.\",\r\n" +
            "                        \"items\": {\r\n" +
            "                          \"type\": \"object\",\r\n" +
            "                          \"properties\": {\r\n" +
            "                            \"name\": { \"type\": \"string\" },\r\n" +
            "                            \"type\": { \"type\": \"string\", \"description\": \"PlainText | RichText | Integer | Real | Boolean | Selection | Computed\" },\r\n" +
            "                            \"choices\": { \"type\": \"array\", \"items\": { \"type\": \"string\" } },\r\n" +
            "                            \"maxLength\": { \"type\": \"integer\" },\r\n" +
            "                            \"expression\": { \"type\": \"string\" }\r\n" +
            "                          },\r\n" +
            "                          \"required\": [\"name\", \"type\"]\r\n" +
            "                        }\r\n" +
            "                      },\r\n" +
            "                      \"items\": {\r\n" +
            "                        \"type\": \"array\",\r\n" +
            "                        \"items\": {\r\n" +
            "                          \"type\": \"object\",\r\n" +
            "                          \"properties\": {\r\n" +
            "                            \"type\": { \"type\": \"string\", \"description\": \"Title | Functional Requirement | Non-Functional Requirement | Info | Definition | Constraint\" },\r\n" +
            "                            \"reqId\": { \"type\": \"string\" },\r\n" +
            "                            \"contents\": { \"type\": \"string\", \"description\": \"Markdown content of the item.\" },\r\n" +
            "                            \"fusa\": { \"type\": \"boolean\" },\r\n" +
            "                            \"cyber\": { \"type\": \"boolean\" },\r\n" +
            "                            \"cells\": { \"type\": \"object\", \"description\": \"Values for the document's extra columns: column name → string value.\", \"additionalProperties\": { \"type\": \"string\" } },\r\n" +
            "                            \"level\": { \"type\": \"integer\", \"description\": \"Hierarchical outline level (1 = top; deeper levels indent under the preceding shallower Title).\" }\r\n" +
            "                          },\r\n" +
            "                          \"required\": [\"contents\"]\r\n" +
            "                        }\r\n" +
            "                      }\r\n" +
            "                    },\r\n" +
            "                    \"required\": [\"title\", \"items\"]\r\n" +
            "                  }\r\n" +
            "                }\r\n" +
            "              },\r\n" +
            "              \"required\": [\"documents\"]\r\n" +
            "            }");
    }
}
