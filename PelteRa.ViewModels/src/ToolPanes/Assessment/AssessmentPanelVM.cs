using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows.Data;
using System.Windows.Input;
using PelteRa.Assessment.Orchestration;
using Utilities.DotNet.WPF.Commands;
using Core = PelteRa.Assessment.Core;
using Models = PelteRa.Models;
using Orch = PelteRa.Assessment.Orchestration;
using Parsers = PelteRa.Assessment.Parsers;
using Providers = PelteRa.Assessment.Orchestration.Providers;
using Svc = PelteRa.ViewModels.Services.Assessment;
using Tools = PelteRa.Assessment.Orchestration.Tools;
using Svcs = PelteRa.ViewModels.Services.Llm;

namespace PelteRa.ViewModels.ToolPanes.Assessment
{
    /// <summary>
    /// Dockable pane that drives the assessment workflow: it lists the current
    /// project's files (with a role tag) as an attach picker, composes the prompt
    /// from the selected attachments plus free text, runs the assessment through
    /// the configured LLM provider and lands the results in a new report folder of
    /// the project. Follow-up messages iterate on the last run.
    /// </summary>
    public sealed class AssessmentPanelVM : ToolPaneVM
    {
        // Project-scan guardrails and inline-text caps. These are safety rails, not
        // analytics thresholds: they only stop a runaway scan on a huge repo or
        // stuffing a context window.
        private const int MaxFiles = 1000;
        private const long PerFileInlineCap = 200_000;     // ~200 KB per text file
        private const long TotalInlineCap = 600_000;       // ~600 KB across all attachments

        #region Goal & domain selection (drive the intake)

        private bool goalHara;
        private bool goalFsc;
        private bool goalTsc;
        private bool goalSotif;
        private bool goalFit = true; // sensible default: a reliability (FIT) prediction
        private bool goalFmea;
        private bool goalFta;
        private bool goalRams;
        private bool goalTara;
        private bool goalCyber;
        private bool goalIntegrated;

        /// <summary>Hazard analysis &amp; risk assessment (HARA).</summary>
        public bool GoalHara
        {
            get => goalHara;
            set
            {
                if (goalHara == value)
                {
                    return;
                }
                goalHara = value;
                OnPropertyChanged(nameof(GoalHara));
            }
        }

        /// <summary>Functional safety concept.</summary>
        public bool GoalFsc
        {
            get => goalFsc;
            set
            {
                if (goalFsc == value)
                {
                    return;
                }
                goalFsc = value;
                OnPropertyChanged(nameof(GoalFsc));
            }
        }

        /// <summary>Technical safety concept.</summary>
        public bool GoalTsc
        {
            get => goalTsc;
            set
            {
                if (goalTsc == value)
                {
                    return;
                }
                goalTsc = value;
                OnPropertyChanged(nameof(GoalTsc));
            }
        }

        /// <summary>SOTIF — insufficiency / triggering analysis.</summary>
        public bool GoalSotif
        {
            get => goalSotif;
            set
            {
                if (goalSotif == value)
                {
                    return;
                }
                goalSotif = value;
                OnPropertyChanged(nameof(GoalSotif));
            }
        }

        /// <summary>Reliability prediction (IEC/TR 62380 &amp; MIL-HDBK-217F).</summary>
        public bool GoalFit
        {
            get => goalFit;
            set
            {
                if (goalFit == value)
                {
                    return;
                }
                goalFit = value;
                OnPropertyChanged(nameof(GoalFit));
            }
        }

        /// <summary>Failure mode, effects and (diagnostic) analysis.</summary>
        public bool GoalFmea
        {
            get => goalFmea;
            set
            {
                if (goalFmea == value)
                {
                    return;
                }
                goalFmea = value;
                OnPropertyChanged(nameof(GoalFmea));
            }
        }

        /// <summary>Fault tree analysis.</summary>
        public bool GoalFta
        {
            get => goalFta;
            set
            {
                if (goalFta == value)
                {
                    return;
                }
                goalFta = value;
                OnPropertyChanged(nameof(GoalFta));
            }
        }

        /// <summary>RAMS (reliability, availability, maintainability, safety, EN 50126).</summary>
        public bool GoalRams
        {
            get => goalRams;
            set
            {
                if (goalRams == value)
                {
                    return;
                }
                goalRams = value;
                OnPropertyChanged(nameof(GoalRams));
            }
        }

        /// <summary>Threat analysis &amp; risk assessment (ISO/SAE 21434).</summary>
        public bool GoalTara
        {
            get => goalTara;
            set
            {
                if (goalTara == value)
                {
                    return;
                }
                goalTara = value;
                OnPropertyChanged(nameof(GoalTara));
            }
        }

        /// <summary>Cybersecurity analysis (lifecycle / management plan).</summary>
        public bool GoalCyber
        {
            get => goalCyber;
            set
            {
                if (goalCyber == value)
                {
                    return;
                }
                goalCyber = value;
                OnPropertyChanged(nameof(GoalCyber));
            }
        }

        /// <summary>Integrated safety-security assessment.</summary>
        public bool GoalIntegrated
        {
            get => goalIntegrated;
            set
            {
                if (goalIntegrated == value)
                {
                    return;
                }
                goalIntegrated = value;
                OnPropertyChanged(nameof(GoalIntegrated));
            }
        }

        /// <summary>The regulated domains to balance, bound to the domain combo.</summary>
        public IReadOnlyList<DomainOption> Domains { get; } = new List<DomainOption>
        {
            new DomainOption("Automotive — ISO 26262 / ISO 21448 / ISO/SAE 21434", "automotive"),
            new DomainOption("Railway — EN 50126 / EN 50129 / EN 50159 / CLC/TS 50701", "railway"),
            new DomainOption("Industrial — IEC 61508 / IEC 61511", "industrial"),
            new DomainOption("Avionics — DO-178C / DO-254 / ARP 4754", "avionics"),
            new DomainOption("Medical — IEC 62304 / ISO 14971", "medical"),
            new DomainOption("Cross-sector E/E", "cross"),
        };

        private DomainOption? selectedDomain;

        /// <summary>The selected domain option; its <see cref="DomainOption.Value"/> is
        /// the intake key.</summary>
        public DomainOption? SelectedDomain
        {
            get => selectedDomain;
            set
            {
                if (Equals(selectedDomain, value))
                {
                    return;
                }
                selectedDomain = value;
                OnPropertyChanged(nameof(SelectedDomain));
            }
        }

        #endregion

        #region User input

        /// <summary>Free-text instructions for the assessment.</summary>
        public string UserPrompt
        {
            get => userPrompt;
            set
            {
                if (string.Equals(userPrompt, value, StringComparison.Ordinal))
                {
                    return;
                }
                userPrompt = value;
                OnPropertyChanged(nameof(UserPrompt));
            }
        }

        // Lifecycle phases, most context first; the first is the sensible default.
        public IReadOnlyList<PhaseOption> Phases { get; } = new List<PhaseOption>
        {
            new PhaseOption("Concept / Item Definition", "concept"),
            new PhaseOption("System Architecture", "system"),
            new PhaseOption("HW / SW Design", "hwsw"),
            new PhaseOption("Integration & Verification", "integration"),
            new PhaseOption("Validation / Release", "validation"),
            new PhaseOption("Operation / Change Impact", "operation"),
        };

        private PhaseOption? selectedPhase;

        /// <summary>The selected lifecycle phase; its <see cref="PhaseOption.Value"/>
        /// is the intake key.</summary>
        public PhaseOption? SelectedPhase
        {
            get => selectedPhase;
            set
            {
                if (Equals(selectedPhase, value))
                {
                    return;
                }
                selectedPhase = value;
                OnPropertyChanged(nameof(SelectedPhase));
            }
        }

        private string userPrompt = "Classify the attached bill of materials and produce a reliability (FIT) prediction per IEC/TR 62380.";
        private string projectName = "(no project open)";

        /// <summary>Display name of the project the assessment will run against.</summary>
        public string ProjectName
        {
            get => projectName;
            private set
            {
                if (string.Equals(projectName, value, StringComparison.Ordinal))
                {
                    return;
                }
                projectName = value;
                OnPropertyChanged(nameof(ProjectName));
            }
        }

        /// <summary>
        /// Every file in the current project, as an attach picker. Selected entries
        /// are folded into the prompt; rebuilt by <see cref="ScanProjectFiles"/>.
        /// </summary>
        public ObservableCollection<AttachableFileVM> ProjectFiles { get; } = new();

        /// <summary>
        /// The picker list grouped by top-level folder (generated reports last) and
        /// sorted by kind — standards, assessment artefacts, schematics/netlists,
        /// source documents, spreadsheets, then everything else — and file name.
        /// </summary>
        public ICollectionView ProjectFilesView { get; }

        private string fileFilter = string.Empty;

        /// <summary>Case-insensitive "contains" filter over the project files.</summary>
        public string FileFilter
        {
            get => fileFilter;
            set
            {
                if (string.Equals(fileFilter, value, StringComparison.Ordinal))
                {
                    return;
                }
                fileFilter = value;
                OnFileFilterChanged();
                OnPropertyChanged(nameof(FileFilter));
            }
        }

        /// <summary>Re-reads the project's file tree.</summary>
        public ICommand RefreshFilesCommand { get; }

        /// <summary>Selects every visible file.</summary>
        public ICommand SelectAllFilesCommand { get; }

        /// <summary>Clears the selection.</summary>
        public ICommand SelectNoFilesCommand { get; }

        /// <summary>Starts an assessment run.</summary>
        public ICommand RunCommand { get; }

        // Run state & live status.
        private bool isRunning;
        private string status = "Ready.";
        private string answer = string.Empty;

        /// <summary>True while a run is in flight; greys the controls and run button.</summary>
        public bool IsRunning
        {
            get => isRunning;
            private set
            {
                if (isRunning == value)
                {
                    return;
                }
                isRunning = value;
                OnPropertyChanged(nameof(IsRunning));
            }
        }

        /// <summary>
        /// The brief description of the step the run is up to right now — a friendly
        /// line while working, an error, or the outcome summary when complete. The
        /// per-step detail goes in the activity log.
        /// </summary>
        public string Status
        {
            get => status;
            private set
            {
                if (string.Equals(status, value, StringComparison.Ordinal))
                {
                    return;
                }
                status = value;
                OnPropertyChanged(nameof(Status));
            }
        }

        /// <summary>
        /// The last run's final answer. Shown in the detail view through
        /// <see cref="DetailText"/> when no step row is selected.
        /// </summary>
        public string Answer
        {
            get => answer;
            private set
            {
                if (string.Equals(answer, value, StringComparison.Ordinal))
                {
                    return;
                }
                answer = value;
                OnPropertyChanged(nameof(DetailText));
                OnPropertyChanged(nameof(Answer));
            }
        }

        /// <summary>The live per-step activity log of the current run.</summary>
        public ObservableCollection<ProgressEvent> Progress { get; } = new();

        private string totals = string.Empty;

        /// <summary>
        /// Token-consumption &amp; call counter for the current run, shown flat in the
        /// status strip (LLM calls, input/output tokens, elapsed time and rate-limit
        /// headroom). Zeroed at run start; folded from each LLM call's usage.
        /// </summary>
        public string Totals
        {
            get => totals;
            private set
            {
                if (string.Equals(totals, value, StringComparison.Ordinal))
                {
                    return;
                }
                totals = value;
                OnPropertyChanged(nameof(Totals));
            }
        }

        /// <summary>The file names in the last run's report folder.</summary>
        public ObservableCollection<string> Artefacts { get; } = new();

        private ProgressEvent? selectedEvent;

        /// <summary>
        /// The step row currently selected in the log — what the pane's detail
        /// view shows. Driven by the view's selection; null until a row is chosen.
        /// </summary>
        public ProgressEvent? SelectedEvent
        {
            get => selectedEvent;
            set
            {
                if (selectedEvent == value)
                {
                    return;
                }
                selectedEvent = value;
                OnPropertyChanged(nameof(DetailText));
                OnPropertyChanged(nameof(SelectedEvent));
            }
        }

        /// <summary>
        /// The full detail shown in the detail view: the selected step's detail, or —
        /// with nothing selected — the final answer.
        /// </summary>
        public string DetailText => SelectedEvent is { Detail: { } detail }
            ? detail
            : SelectedEvent is not null ? "(no detail captured for this step)" : Answer;

        private bool hasAssessmentContext;

        /// <summary>
        /// True once a run completed, so a follow-up message can iterate on it via
        /// <see cref="ContinueAsync"/> instead of starting over.
        /// </summary>
        public bool HasAssessmentContext
        {
            get => hasAssessmentContext;
            private set
            {
                if (hasAssessmentContext == value)
                {
                    return;
                }
                hasAssessmentContext = value;
                OnPropertyChanged(nameof(HasAssessmentContext));
            }
        }

        private bool isDemoMode;

        /// <summary>
        /// True when the selected LLM provider replays pre-recorded responses. Drives
        /// the demo banner visibility.
        /// </summary>
        public bool IsDemoMode
        {
            get => isDemoMode;
            private set
            {
                if (isDemoMode == value)
                {
                    return;
                }
                isDemoMode = value;
                OnPropertyChanged(nameof(IsDemoMode));
            }
        }

        /// <summary>Demo banner copy shown when <see cref="IsDemoMode"/> is true.</summary>
        public string DemoBanner => "Demo mode: AI answers are pre-recorded and the assessment is sped up — a production assessment may take several minutes.";

        private void RefreshDemoMode() => IsDemoMode = PelteRa.Services.AI.DemoHooks.IsDemo(PelteRa.Services.AI.LlmProviderSettings.Load().ProviderKind);

        #endregion

        public AssessmentPanelVM(WorkspaceVM workspace) : base(workspace)
        {
            SelectedDomain = Domains[0];
            SelectedPhase = Phases[0];
            RunCommand = new DelegateCommandAsync(RunAsync, () => !IsRunning, false);
            RefreshFilesCommand = new DelegateCommand(ScanProjectFiles);
            SelectAllFilesCommand = new DelegateCommand(() => SetAllSelected(true));
            SelectNoFilesCommand = new DelegateCommand(() => SetAllSelected(false));

            ProjectFilesView = CollectionViewSource.GetDefaultView(ProjectFiles);
            // GroupRank is sorted first, so generated reports end up last whatever their folder
            // name.
            ProjectFilesView.GroupDescriptions.Add(new PropertyGroupDescription("GroupName"));
            ProjectFilesView.SortDescriptions.Add(new SortDescription("GroupRank", ListSortDirection.Ascending));
            ProjectFilesView.SortDescriptions.Add(new SortDescription("GroupName", ListSortDirection.Ascending));
            ProjectFilesView.SortDescriptions.Add(new SortDescription("KindRank", ListSortDirection.Ascending));
            ProjectFilesView.SortDescriptions.Add(new SortDescription("FileName", ListSortDirection.Ascending));
            // Items that are not AttachableFileVM always pass; a blank filter shows everything.
            ProjectFilesView.Filter = o => o is not AttachableFileVM file
                || string.IsNullOrWhiteSpace(FileFilter)
                || file.RelativePath.Contains(FileFilter, StringComparison.OrdinalIgnoreCase);

            Workspace.PropertyChanged += OnWorkspacePropertyChanged;
            RefreshProjectContext();
            RefreshDemoMode();
        }

        private void OnFileFilterChanged() => ProjectFilesView.Refresh();

        private void OnWorkspacePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(WorkspaceVM.CurrentProject))
            {
                RefreshProjectContext();
            }
        }

        private void RefreshProjectContext()
        {
            ProjectName = Workspace.CurrentProject?.Name ?? "(no project open)";
            ScanProjectFiles();
        }

        protected override void Dispose(bool disposing)
        {
            Workspace.PropertyChanged -= OnWorkspacePropertyChanged;
            base.Dispose(disposing);
        }

        #region Run

        // Per-run counters folded into Totals.
        private int m_llmCalls;
        private int m_inTokens;
        private int m_outTokens;
        private int? m_reqRemaining;
        private int? m_tokRemaining;
        private readonly System.Diagnostics.Stopwatch m_runClock = new();

        // The last completed run's report folder and working directory, and the
        // iteration session built on them.
        private PelteRa.Models.Projects.IFolder? m_reports;
        private string? m_workingDir;
        private Orch.ToolCallingSession? m_session;

        /// <summary>Runs the assessment against the current project and lands results in a new Assessment reports folder.</summary>
        public async Task RunAsync()
        {
            if (IsRunning)
            {
                return;
            }

            var project = Workspace.CurrentProject;
            if (project is null)
            {
                Status = "Open a project first — the assessment is scoped to the current project.";
                return;
            }

            IsRunning = true;
            RefreshDemoMode();
            Workspace.ShowAssessmentOutput();
            Status = "Running assessment…";
            Answer = string.Empty;
            Progress.Clear();
            SelectedEvent = null;
            Artefacts.Clear();
            // All per-run counters reset here, before any event arrives, because OnEvent adds to
            // them; without the reset, token counts would carry over from the previous run.
            m_llmCalls = m_inTokens = m_outTokens = 0;
            m_reqRemaining = m_tokRemaining = null;
            m_runClock.Restart();
            Totals = string.Empty;
            RaiseCanRun();

            using IDisposable refreshSuspension = Workspace.SuspendAutoRefresh();
            try
            {
                PelteRa.Services.AI.LlmProviderSettings settings = PelteRa.Services.AI.LlmProviderSettings.Load();
                Providers.ProviderKind kind = ResolveKind(settings.ProviderKind);
                string apiKey = settings.ResolveApiKey();
                bool offline = kind is Providers.ProviderKind.Mock or Providers.ProviderKind.Demo;
                // Mock and Demo providers work without a key; any other kind with a blank key
                // stops the run before a report folder is created, so no empty folder is left
                // behind.
                if (!offline && string.IsNullOrWhiteSpace(apiKey))
                {
                    Status = "No API key configured. Open Tools → Settings… to set a key, or pick the offline mock.";
                    return;
                }

                string? model = string.IsNullOrWhiteSpace(settings.Model) ? null : settings.Model.Trim();
                string? baseUrl = string.IsNullOrWhiteSpace(settings.BaseUrl) ? null : settings.BaseUrl.Trim();
                var provider = Providers.ProviderFactory.Create(kind, apiKey, model, baseUrl, null, settings.ThinkingBudgetTokens, ResolveWebSearch(settings, kind));

                // The timestamp down to the second gives each run its own folder; two runs started
                // in the same second would get the same name.
                PelteRa.Models.Projects.IFolder reports = project.CreateFolder($"Assessment reports {DateTime.Now:yyyyMMdd_HHmmss}");
                string workingDir = reports.ContainerFullPath;

                Tools.ToolRegistry tools = Tools.ToolCatalog.Default();
                tools.Add(new Svc.SaveReportDocumentTool(reports));
                AddDocumentTools(tools);
                var orchestrator = new Orch.AssessmentOrchestrator(provider, null, tools);

                // Progress<T> posts to the context it is created on, which is the UI thread, so
                // OnEvent may change bound collections directly.
                var progress = new Progress<ProgressEvent>(OnEvent);
                var (prompt, fileContext, designators, attachments) = ComposePrompt();
                Orch.AssessmentRun run = await orchestrator.RunAsync(
                    BuildIntake(),
                    prompt,
                    fileContext,
                    designators,
                    settings.ChunkTokenBudget,
                    workingDir,
                    50,
                    progress,
                    CancellationToken.None,
                    attachments).ConfigureAwait(true);

                Answer = run.FinalAnswer;
                ListArtefacts(workingDir);
                // The clock stops before the final UpdateTotals so the elapsed time shown covers
                // the run only; a run that fails leaves the clock running until the next restart.
                m_runClock.Stop();
                UpdateTotals();
                Status = $"Complete. {Artefacts.Count} artefact(s) in '{Path.GetFileName(workingDir)}'.";
                m_reports = reports;
                m_workingDir = workingDir;
                // Clearing the session makes the next follow-up build a fresh one over this run's
                // folder instead of continuing the previous run's conversation.
                m_session = null;
                HasAssessmentContext = true;
                Workspace.RefreshFolderSubtree(reports);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is never requested here because CancellationToken.None is passed,
                // so this handler only catches cancellations raised inside the orchestrator, such
                // as a timeout.
                Status = "The assessment timed out waiting for the AI provider. Try again or pick a faster model.";
            }
            catch (Exception ex)
            {
                Svcs.LlmStatus.ReportException(ex);
                Status = "Error: " + ex.Message;
            }
            finally
            {
                IsRunning = false;
                RaiseCanRun();
            }
        }

        /// <summary>
        /// Builds the run's intake from the goal, domain and phase selections; the
        /// extension packs stay off.
        /// </summary>
        private Orch.AssessmentIntake BuildIntake() => new(
            GoalHara,
            GoalFsc,
            GoalTsc,
            GoalSotif,
            GoalFit,
            GoalFmea,
            GoalFta,
            GoalRams,
            GoalTara,
            GoalCyber,
            GoalIntegrated,
            SelectedDomain?.Value,
            SelectedPhase?.Value,
            false);

        #endregion

        #region Attachments: the current project's files as context for the assessment

        // Payload guardrails for files attached as-is: per-file size, combined size
        // and count.
        private const long PerFileAttachCap = 20_971_520;  // 20 MB per file (as-is upload)
        private const long TotalAttachCap = 31_457_280;    // 30 MB combined payload per run
        private const int MaxAttachments = 10;

        /// <summary>The iteration preamble: tells a follow-up turn that the artefacts already exist and to update them in place, and steers it to the document tools for spreadsheet/document deliverables.</summary>
        private const string IterationPreamble =
            "\n\n## Interactive iteration mode\nThe assessment artefacts in the next message already exist. "
            + "This is a CONVERSATION: reply to the user in concise markdown, and when they request a change to "
            + "the reliability prediction, FMEA, or fault tree, APPLY it by calling the matching tool (build_sfit "
            + "with \"overwrite\": true / build_fmea / build_fta) using the SAME filename so the artefact is updated in place. Inspect "
            + "current content first with read_artifact. Keep the FMEA norm-complete (one entry per component; "
            + "C# expands the IEC 62380 failure modes) and recompute FIT after edits. Confirm briefly what "
            + "changed.\nWhen the user asks for a spreadsheet or document deliverable (a BOM, an FMEA table, a "
            + "summary report), write it with build_csv / build_xlsx (tabular) or build_docx / build_pdf "
            + "(markdown).";

        public override string Title => "Assessment";

        public override string ContentId => "Assessment";

        /// <summary>
        /// Composes the message to send: each selected project file becomes a labelled
        /// context section (decoded artefact JSON, parsed design BOM, extracted PDF or
        /// Office text, or inlined text), and bounded binary payloads (PDF/image) the
        /// selected model reads natively are collected as base64
        /// <see cref="Providers.ChatAttachment"/>s. The reference designators of parsed
        /// designs are returned alongside.
        /// </summary>
        private (string Prompt, List<string> FileContext, List<string> ProjectDesignators, List<Providers.ChatAttachment> Attachments) ComposePrompt()
        {
            var projectDesignators = new List<string>();
            var attachments = new List<Providers.ChatAttachment>();
            var settings = PelteRa.Services.AI.LlmProviderSettings.Load();
            bool nativePdf = PelteRa.Assessment.Orchestration.Providers.ModelCapabilities
                .SupportsNativePdf(PelteRa.Assessment.Orchestration.Providers.ModelCatalog.HostKey(ResolveKind(settings.ProviderKind), settings.BaseUrl), settings.Model) == true;

            var fileContext = new List<string>();
            var selected = ProjectFiles.Where(static f => f.IsSelected).ToList();
            if (selected.Count > 0)
            {
                OnEvent(ProgressEvent.Info(AssessmentPhase.Parse, $"Processing {selected.Count} attached file(s)…", null));
                long inlined = 0;
                long attachedTotal = 0;
                foreach (AttachableFileVM file in selected)
                {
                    var section = new System.Text.StringBuilder($"### {file.RelativePath} ({file.SizeText})\n");
                    // Artefact detection runs before design parsing and media typing, so a file of
                    // a type that matches more than one branch is handled by the first branch
                    // only.
                    if (Core.AssessmentArtifactJson.IsArtifact(file.FullPath))
                    {
                        // A binary Assessment artefact (.sfit/.sfmea/.fta): hand the AI
                        // the deterministic JSON projection, never the raw bytes. The
                        // file name stays the source reference so citations to the
                        // artefact remain valid.
                        try
                        {
                            Core.AssessmentArtifactJson.Decoded decoded = Core.AssessmentArtifactJson.Decode(file.FullPath);
                            OnEvent(ProgressEvent.Success(AssessmentPhase.Parse,
                                $"{file.RelativePath} → {decoded.Kind} decoded to JSON ({decoded.Count} {decoded.Unit}(s))", detail: decoded.Json));
                            section.Append($"The JSON below is the decoded, human-readable equivalent of the {decoded.Kind} artefact ")
                                .Append($"'{file.RelativePath}'. It was produced deterministically from the binary file. Treat it as the ")
                                .Append("authoritative content of that artefact and cite the file name as the source:\n\n")
                                .Append("```json\n").Append(decoded.Json).Append("\n```");
                            fileContext.Add(section.ToString());
                        }
                        catch (Exception ex)
                        {
                            OnEvent(ProgressEvent.Error(AssessmentPhase.Parse, $"{file.RelativePath}: could not decode artefact — {ex.Message}", null));
                        }
                    }
                    else if (Parsers.DesignParser.TryParseFile(file.FullPath, out Parsers.ParsedDesign? parsed, out _) && parsed is not null)
                    {
                        // A hardware design (.SchDoc/.kicad_sch/.net): run the project's
                        // parser on it so the AI gets the normalised BOM — not just its
                        // reference designators.
                        OnEvent(ProgressEvent.Success(AssessmentPhase.Parse,
                            $"{file.RelativePath} → {parsed.Components.Count} comp, {parsed.Nets.Count} nets ({parsed.SourceFormat})", detail: parsed.ToBomSummary()));
                        section.Append("The bill of materials below was extracted by a deterministic parser from the ")
                            .Append($"source file '{file.RelativePath}'. Treat it as the content of that source file and ")
                            .Append("refer to it as the original source (cite the file name, not the extraction):\n\n")
                            .Append(parsed.ToBomSummary());
                        foreach (Parsers.ParsedComponent c in parsed.Components)
                        {
                            if (!string.IsNullOrEmpty(c.Designator))
                            {
                                // Designators are collected from every parsed design without
                                // removing duplicates, so the same designator appearing in two
                                // schematics is listed twice.
                                projectDesignators.Add(c.Designator);
                            }
                        }
                        fileContext.Add(section.ToString());
                    }
                    else
                    {
                        string? media = AttachmentMediaType(file.FullPath);
                        if (media is not null)
                        {
                            // A PDF the selected model can't read natively: extract its text
                            // and inline that instead of attaching the raw file.
                            if (media == "application/pdf" && !nativePdf)
                            {
                                string pdfText;
                                try { pdfText = Parsers.PdfTextExtractor.Extract(file.FullPath).Trim(); }
                                catch { pdfText = string.Empty; }
                                if (pdfText.Length > 0)
                                {
                                    OnEvent(ProgressEvent.Success(AssessmentPhase.Parse, $"{file.RelativePath} → PDF text extracted ({file.SizeText})", detail: pdfText));
                                    section.Append($"The text below was extracted from the PDF '{file.RelativePath}'. Treat it as the content of ")
                                        .Append("that file and cite the file name as the source:\n\n")
                                        .Append(pdfText);
                                    fileContext.Add(section.ToString());
                                }
                                else
                                {
                                    OnEvent(ProgressEvent.Warn(AssessmentPhase.Parse, $"{file.RelativePath} → no extractable text and the selected model can't read PDFs natively; skipped.", null));
                                }
                            }
                            else
                            {
                                // A binary the selected model reads natively (PDF or an
                                // image): attach it as base64 (size-guarded).
                                long len;
                                // An unreadable length becomes long.MaxValue so the file fails the
                                // size test and is listed as reference only; because len >
                                // PerFileAttachCap is also checked, attachedTotal + len cannot be
                                // the only test that catches it.
                                try { len = new FileInfo(file.FullPath).Length; } catch { len = long.MaxValue; }
                                // All three caps are checked before reading the bytes, so a
                                // rejected file is never loaded; for example 25 MB already
                                // attached plus a 6 MB file goes over the 30 MB combined cap.
                                if (attachments.Count >= MaxAttachments
                                    || attachedTotal + len > TotalAttachCap
                                    || len > PerFileAttachCap)
                                {
                                    OnEvent(ProgressEvent.Warn(AssessmentPhase.Parse, $"{file.RelativePath} → too large / cap reached; reference only ({file.SizeText})", null));
                                }
                                else
                                {
                                    try
                                    {
                                        byte[] bytes = File.ReadAllBytes(file.FullPath);
                                        attachments.Add(new Providers.ChatAttachment(media, Convert.ToBase64String(bytes), file.RelativePath));
                                        // The total only grows after a successful read, so a file
                                        // that failed to read uses none of the combined budget.
                                        attachedTotal += len;
                                        OnEvent(ProgressEvent.Success(AssessmentPhase.Parse, $"{file.RelativePath} → attached as-is ({file.SizeText})", detail: null));
                                        // The file itself is in the message (attached as-is) for
                                        // the model to read; only tell it what it must do.
                                        section.Append($"(The file '{file.RelativePath}' is attached to this message as-is for you to read directly — ")
                                            .Append("extract any bill of materials, ratings and context you need from it, and cite it as the source.)");
                                        fileContext.Add(section.ToString());
                                    }
                                    catch (Exception ex) { OnEvent(ProgressEvent.Error(AssessmentPhase.Parse, $"{file.RelativePath}: {ex.Message}", null)); }
                                }
                            }
                        }
                        else if (TryDecodeOfficeDocument(file.FullPath, out string? decodedText, out string? decodedKind))
                        {
                            // A native Office document (.xlsx workbook, .docx/.doc
                            // document): decode deterministically and hand the AI the
                            // text, cited as the original source.
                            OnEvent(ProgressEvent.Success(AssessmentPhase.Parse, $"{file.RelativePath} → {decodedKind} decoded ({file.SizeText})", detail: decodedText));
                            section.Append($"The content below was extracted deterministically from '{file.RelativePath}' ({decodedKind}). ")
                                .Append("Treat it as the content of that file and cite the file name as the source:\n\n")
                                .Append(decodedText);
                            fileContext.Add(section.ToString());
                        }
                        else if (!file.IsTextLike)
                        {
                            OnEvent(ProgressEvent.Info(AssessmentPhase.Parse, $"{file.RelativePath} → binary, reference only", null));
                        }
                        else if (inlined >= TotalInlineCap)
                        {
                            OnEvent(ProgressEvent.Warn(AssessmentPhase.Parse, $"{file.RelativePath} → omitted (total size cap)", null));
                        }
                        else
                        {
                            try
                            {
                                string code = ReadTruncated(file.FullPath, PerFileInlineCap);
                                // The running total counts characters, and the check only runs
                                // before each file, so the last file inlined can push the total
                                // past TotalInlineCap by up to one PerFileInlineCap; for example
                                // 550,000 plus 200,000 ends at 750,000.
                                inlined += code.Length;
                                OnEvent(ProgressEvent.Info(AssessmentPhase.Parse, $"{file.RelativePath} → inlined as text ({file.SizeText})", code));
                                section.Append("```\n").Append(code).Append("\n```");
                                fileContext.Add(section.ToString());
                            }
                            catch (Exception ex) { OnEvent(ProgressEvent.Error(AssessmentPhase.Parse, $"{file.RelativePath}: {ex.Message}", null)); }
                        }
                    }
                }
            }

            return (UserPrompt, fileContext, projectDesignators, attachments);
        }

        /// <summary>
        /// Decodes a native Office document attached to an assessment into AI
        /// context: a workbook (.xlsx) into JSON, Word documents (.docx, .doc) into
        /// text. Returns false for any other extension or when the decode fails.
        /// </summary>
        private static bool TryDecodeOfficeDocument(string path, out string? content, out string? kind)
        {
            content = null;
            // kind is set to an empty string, not null, so on a false return callers get an empty
            // kind.
            kind = string.Empty;
            string ext = Path.GetExtension(path).ToLowerInvariant();
            try
            {
                switch (ext)
                {
                    case ".xlsx":
                        // Workbook JSON is wrapped in a fence here; Word text is returned
                        // unwrapped.
                        content = "```json\n" + Parsers.XlsxCodec.ToJson(path) + "\n```";
                        kind = "workbook";
                        return true;
                    case ".docx":
                        content = Parsers.DocxTextExtractor.Extract(path);
                        kind = "Word document";
                        return true;
                    case ".doc":
                        content = Parsers.DocTextExtractor.Extract(path);
                        kind = "Word document (legacy .doc)";
                        return true;
                    default:
                        return false;
                }
            }
            catch
            {
                content = null;
                return false;
            }
        }

        /// <summary>Media type for a binary the selected model can read natively (PDF;
        /// PNG/JPEG/GIF/WebP images), or null for any other file.</summary>
        private static string? AttachmentMediaType(string path)
        {
            return Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".pdf" => "application/pdf",
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".gif" => "image/gif",
                ".webp" => "image/webp",
                _ => null,
            };
        }

        /// <summary>
        /// Applies a progress event: appends it to the log, maps it to one brief
        /// friendly line for <see cref="Status"/>, and — for each LLM call — tallies
        /// the tokens and the rate-limit headroom that call reported.
        /// </summary>
        private void OnEvent(ProgressEvent e)
        {
            Progress.Add(e);
            string? headline = Headline(e);
            if (headline is not null)
            {
                Status = headline;
            }

            if (e.Phase == AssessmentPhase.Llm)
            {
                // The call is counted even when the event carries no usage.
                m_llmCalls++;
                if (e.Usage is { } usage)
                {
                    // A missing token count adds zero, so the totals are a lower bound when a
                    // provider leaves usage out.
                    m_inTokens += usage.InputTokens ?? 0;
                    m_outTokens += usage.OutputTokens ?? 0;
                    // Keep the latest remaining headroom we saw, since it's a
                    // decreasing counter.
                    if (usage.RequestsRemaining is { } requests)
                    {
                        m_reqRemaining = requests;
                    }
                    if (usage.TokensRemaining is { } tokens)
                    {
                        m_tokRemaining = tokens;
                    }
                }

                UpdateTotals();
            }
        }

        /// <summary>
        /// Maps a progress event to the one brief, friendly line shown in the pane's
        /// Status line, or null to leave the current line.
        /// </summary>
        private static string? Headline(ProgressEvent e)
        {
            if (e.Level == ProgressLevel.Error)
            {
                // Attachment-preparation errors name the file; any other error
                // points to the activity log.
                return e.Phase == AssessmentPhase.Parse ? e.Message : "Hit a problem — see the activity log.";
            }

            return e.Phase switch
            {
                // These carry a friendly, already-formatted Message.
                AssessmentPhase.Parse => e.Message,
                AssessmentPhase.Update => e.Message,

                AssessmentPhase.Routing => "Planning the assessment…",
                AssessmentPhase.Prompt => "Preparing the analysis…",
                AssessmentPhase.Llm => "Working through the analysis…",
                AssessmentPhase.Tool => "Computing…",
                AssessmentPhase.Finalize => "Finalising the report…",

                AssessmentPhase.Done => "Assessment complete.",

                _ => null,
            };
        }

        /// <summary>
        /// Folds the running token-consumption &amp; call counter into
        /// <see cref="Totals"/> — the flat text shown in the pane's status strip.
        /// </summary>
        private void UpdateTotals()
        {
            var t = new System.Text.StringBuilder();
            t.Append('Σ').Append(' ')
                .Append(m_llmCalls).Append(" LLM call(s) · in ")
                .Append(Thousands(m_inTokens)).Append(" / out ").Append(Thousands(m_outTokens))
                .Append(" · ")
                .Append(m_runClock.Elapsed.TotalSeconds.ToString("0.0"))
                .Append('s');

            if (m_reqRemaining is not null || m_tokRemaining is not null)
            {
                // A missing token headroom is shown as 0 when only the request headroom is known,
                // while a missing request count is shown as "?".
                t.Append(" · quota ").Append(m_reqRemaining?.ToString() ?? "?").Append(" req, ")
                    .Append(Thousands(m_tokRemaining ?? 0)).Append(" tok");
            }

            Totals = t.ToString();
        }

        /// <summary>1234 → 1.2k; below a thousand, plain.</summary>
        private static string Thousands(int n) =>
            n >= 1_000 ? $"{n / 1000d:0.#}k" :
            n.ToString();

        private void ScanProjectFiles()
        {
            ProjectFiles.Clear();
            string? root = Workspace.CurrentProject?.ContainerFullPath;
            // An unopened project or a folder that no longer exists leaves the list empty, since
            // it was already cleared above.
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            {
                return;
            }

            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
            int added = 0;
            foreach (string full in Directory.EnumerateFiles(root!, "*", options))
            {
                if (IsExcluded(root!, full))
                {
                    continue;
                }
                // The counter is checked after exclusions, so MaxFiles limits listed files rather
                // than enumerated ones; once the 1000th file is added the scan stops silently and
                // the rest of the project never appears in the picker.
                if (added++ >= MaxFiles)
                {
                    break;
                }

                long size;
                try
                {
                    size = new FileInfo(full).Length;
                }
                catch
                {
                    // Files that vanish or cannot be read during the scan are skipped; they still
                    // count toward MaxFiles, because the counter went up earlier.
                    continue;
                }

                bool text = IsTextLike(full);
                string relative = Path.GetRelativePath(root!, full);
                int kindRank = KindRankOf(full);
                bool generated = IsGeneratedReportPath(relative);
                ProjectFiles.Add(new AttachableFileVM
                {
                    FullPath = full,
                    RelativePath = relative,
                    SizeBytes = size,
                    IsTextLike = text,
                    Role = RoleOf(full),
                    // Everything is attachable; small text sources start ticked.
                    IsSelected = ShouldPreselect(full, text, size),
                    KindRank = kindRank,
                    KindGlyph = GlyphOf(kindRank),
                    IsGeneratedReport = generated,
                    // Generated reports group last — they're outputs, not inputs to
                    // attach, so they sit under their own "Generated reports" folder.
                    GroupRank = generated ? 1 : 0,
                    GroupName = GroupNameOf(relative, generated)
                });
            }
        }

        /// <summary>
        /// Conceptual sort rank: the assessment's own inputs come first
        /// (0 standards · 1 Assessment artefacts · 2 schematics/netlists ·
        /// 3 source documents · 4 spreadsheets — by extension), then 5 for
        /// every other file.
        /// </summary>
        private static int KindRankOf(string path)
            => Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".strdoc" => 0,
                ".sfit" or ".sfmea" or ".fta" => 1, // Assessment artefacts
                ".schdoc" or ".sch" or ".net" or ".cir" or ".kicad_sch" or ".sp" => 2,
                ".pdf" => 3,
                ".xlsx" or ".csv" or ".xls" or ".tsv" => 4,
                _ => 5,
            };

        /// <summary>Glyph per kind rank, shown in the picker list.</summary>
        private static string GlyphOf(int kindRank)
            => kindRank switch
            {
                0 => "📄", // standard
                1 => "🧩", // Assessment artefact (.sfit/.sfmea/.fta)
                2 => "⚡", // schematic/netlist
                3 => "📕", // source document
                4 => "📊", // spreadsheet
                _ => "📎", // anything else
            };

        /// <summary>True when <paramref name="relativePath"/>'s first segment is an "Assessment reports" folder,
        /// i.e. this is one of the assessment's own rendered outputs rather than something the user wrote into the project.</summary>
        private static bool IsGeneratedReportPath(string relativePath)
        {
            // Both separators are split on, so relative paths written with either slash style
            // work; the first segment is the top-level folder, or the file name for a file at the
            // root.
            string first = relativePath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0];
            // This is a prefix match, so any top-level folder whose name starts with "Assessment
            // reports" counts as generated, which includes every timestamped run folder.
            return first.StartsWith("Assessment reports", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The file's top-level folder relative to the project root — the
        /// group name in the attach picker; root-level files group under
        /// "Project root", generated reports under their own group.</summary>
        private static string GroupNameOf(string relativePath, bool generated)
        {
            if (generated)
            {
                return "Generated reports";
            }
            string[] segments = relativePath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // A single segment means the file sits directly in the project root.
            return segments.Length > 1 ? segments[0] : "Project root";
        }

        /// <summary>Selects or clears every file currently visible through the filter.</summary>
        private void SetAllSelected(bool selected)
        {
            // Going through the view instead of ProjectFiles means only files that pass the
            // current filter are changed.
            foreach (object item in ProjectFilesView)
            {
                if (item is AttachableFileVM file)
                {
                    file.IsSelected = selected;
                }
            }
        }

        /// <summary>Adds the names of the files in the run's working directory to <see cref="Artefacts"/>, in path order.</summary>
        private void ListArtefacts(string workingDir)
        {
            if (!Directory.Exists(workingDir))
            {
                return;
            }

            // The ordinal path order keeps the artefact list stable from one listing to the next.
            foreach (string file in Directory.GetFiles(workingDir).OrderBy(static f => f))
            {
                Artefacts.Add(Path.GetFileName(file));
            }
        }

        #endregion

        #region Interactive iteration

        /// <summary>Token usage of the last turn (a first run or a follow-up), for the pane's totals.</summary>
        public Providers.LlmUsage? LastTurnUsage => m_session?.LastRunUsage;

        /// <summary>
        /// Sends a follow-up message through the retained assessment session: the
        /// model sees the conversation so far plus the current artefact inventory, and
        /// can edit an existing artefact in place by calling the matching tool again.
        /// Only available once a run has completed.
        /// </summary>
        public async Task<string> ContinueAsync(string userText, IReadOnlyList<Providers.ChatAttachment>? attachments = null, CancellationToken cancellationToken = default)
        {
            // A completed run sets all three fields together; if any of them is missing there is
            // nothing to iterate on, and the method returns a message rather than throwing.
            if (!HasAssessmentContext || m_reports is null || m_workingDir is null)
            {
                return "No assessment to iterate on yet — run an assessment first, then ask me to refine it.";
            }

            // This check runs before IsRunning is set, so a first run and a follow-up cannot
            // overlap; the caller gets a message instead.
            if (IsRunning)
            {
                return "An assessment turn is already running — please wait for it to finish.";
            }
            IsRunning = true;
            RaiseCanRun();

            using System.IDisposable refreshSuspension = Workspace.SuspendAutoRefresh();
            try
            {
                EnsureSession();
                // EnsureSession also returns early without building a session when a field is
                // null, so the session is checked again here.
                if (m_session is null)
                {
                    return "Could not start an iteration session.";
                }

                var progress = new Progress<ProgressEvent>(OnEvent);
                string answer = await m_session.ContinueAsync(userText, 50, progress, cancellationToken, attachments).ConfigureAwait(true);
                Answer = answer;
                // Artefacts are cleared and listed again because a follow-up may add or overwrite
                // files in the same folder.
                Artefacts.Clear();
                ListArtefacts(m_workingDir);
                UpdateTotals();
                Workspace.RefreshFolderSubtree(m_reports);
                return answer;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is passed back to the caller rather than shown as an error.
                throw;
            }
            catch (Exception ex)
            {
                Svcs.LlmStatus.ReportException(ex);
                OnEvent(ProgressEvent.Error(AssessmentPhase.Done, "Iteration error: " + ex.Message, null));
                return "Error: " + ex.Message;
            }
            finally
            {
                IsRunning = false;
                RaiseCanRun();
            }
        }

        /// <summary>
        /// Lazily builds the iteration session for the last run: a tool-calling
        /// session seeded with the inventory of the run's artefacts, sharing the last
        /// run's reports folder so updates are made in place through the same tools.
        /// </summary>
        private void EnsureSession()
        {
            // The session is built once per completed run and then reused, so later follow-ups
            // keep the conversation history.
            if (m_session is not null || m_reports is null || m_workingDir is null)
            {
                return;
            }

            PelteRa.Services.AI.LlmProviderSettings settings = PelteRa.Services.AI.LlmProviderSettings.Load();
            Providers.ProviderKind kind = ResolveKind(settings.ProviderKind);
            string apiKey = settings.ResolveApiKey();
            string? model = string.IsNullOrWhiteSpace(settings.Model) ? null : settings.Model.Trim();
            string? baseUrl = string.IsNullOrWhiteSpace(settings.BaseUrl) ? null : settings.BaseUrl.Trim();
            // Settings are read again here, so a provider or model changed after the run applies
            // to follow-ups; no API key check is made on this path.
            var provider = Providers.ProviderFactory.Create(kind, apiKey, model, baseUrl, thinkingBudgetTokens: settings.ThinkingBudgetTokens, webSearch: ResolveWebSearch(settings, kind));
            // Match the run's registry: the catalog, the report writer and the
            // document tools.
            Tools.ToolRegistry tools = Tools.ToolCatalog.Default();
            tools.Add(new Svc.SaveReportDocumentTool(m_reports));
            AddDocumentTools(tools);

            // The flag is true for every provider except Anthropic.
            var skillLibrary = new Orch.EmbeddedSkillLibrary(kind != Providers.ProviderKind.Anthropic);
            // The system prompt comes from the current goal, domain and phase selections, which
            // may have changed since the run finished.
            string system = Orch.SystemPromptBuilder.Build(Orch.AssessmentRouter.Route(BuildIntake()), skillLibrary) + IterationPreamble;
            m_session = new Orch.ToolCallingSession(provider, tools, new Tools.ToolContext(m_workingDir), system);
            m_session.SeedContext(BuildInventory(m_workingDir));
        }

        /// <summary>Registers the deterministic spreadsheet and document builders (CSV/XLSX/DOCX/PDF) on a session registry.</summary>
        private static void AddDocumentTools(Tools.ToolRegistry tools)
        {
            tools.Add(new Svc.BuildCsvTool());
            tools.Add(new Svc.BuildXlsxTool());
            tools.Add(new Svc.BuildDocxTool());
            tools.Add(new Svc.BuildPdfTool());
        }

        /// <summary>Inventory of the run's current artefacts (kind and entry count per file) so the model knows what exists and can edit a file in place.</summary>
        private static string BuildInventory(string workingDir)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("The following assessment artefacts already exist in your working directory and are the ");
            sb.Append("subject of this conversation. Use read_artifact to see an artefact's full JSON before ");
            sb.Append("editing, then call the matching build_* tool (build_sfit with \"overwrite\": true) writing ");
            sb.Append("the SAME filename to update it in place.\n\nExisting artefacts:\n");
            bool any = false;
            foreach (string file in Directory.GetFiles(workingDir).OrderBy(static f => f))
            {
                string ext = Path.GetExtension(file).ToLowerInvariant();
                // Only the three binary artefact kinds are listed; documents written by the build
                // tools are left out of the inventory.
                if (ext is ".sfit" or ".sfmea" or ".fta")
                {
                    any = true;
                    try
                    {
                        Core.AssessmentArtifactJson.Decoded d = Core.AssessmentArtifactJson.Decode(file);
                        sb.Append("- ").Append(Path.GetFileName(file)).Append(" — ").Append(d.Kind).Append(", ")
                            .Append(d.Count).Append(' ').Append(d.Unit).Append("(s)\n");
                    }
                    catch
                    {
                        sb.Append("- ").Append(Path.GetFileName(file)).Append('\n');
                    }
                }
            }

            // The explicit "(none yet)" line stops the inventory from ending with an empty list.
            if (!any)
            {
                sb.Append("(none yet)\n");
            }

            return sb.ToString();
        }

        #endregion

        #region private helpers

        /// <summary>
        /// The command also checks !IsRunning itself, so it has to be re-queried after each change
        /// to IsRunning.
        /// </summary>
        private void RaiseCanRun() => (RunCommand as DelegateCommandAsync)?.RaiseCanExecuteChanged();

        #endregion

        /// <summary>
        /// Any unknown or null provider string falls back to OpenAi.
        /// </summary>
        private static Providers.ProviderKind ResolveKind(string? kind) => kind switch
        {
            "mock" => Providers.ProviderKind.Mock,
            "demo" => Providers.ProviderKind.Demo,
            "anthropic" => Providers.ProviderKind.Anthropic,
            _ => Providers.ProviderKind.OpenAi,
        };

        /// <summary>
        /// Resolves the effective built-in web-search flag: the user's opt-in is only
        /// honoured on Anthropic, and only when
        /// <see cref="Providers.ModelCapabilities.SupportsWebSearch"/> confirms the chosen
        /// model supports the tool.
        /// </summary>
        private static bool ResolveWebSearch(PelteRa.Services.AI.LlmProviderSettings settings, Providers.ProviderKind kind)
        {
            if (!settings.EnableWebSearch || kind != Providers.ProviderKind.Anthropic)
            {
                return false;
            }
            string model = string.IsNullOrWhiteSpace(settings.Model) ? string.Empty : settings.Model.Trim();
            // Only an explicit true from the catalog enables web search; an unknown model leaves
            // it off.
            return Providers.ModelCapabilities.SupportsWebSearch("anthropic", model) == true;
        }

        /// <summary>True when the file is a noise path (output folders, version control) or lies under one of the project's exclusions.</summary>
        private static bool IsExcluded(string root, string path)
        {
            string rel = Path.GetRelativePath(root, path);
            return Models.Projects.ProjectScanFilter.IsNoisePath(rel)
                || ToolPanes.Projects.ProjectExclusions.IsExcludedOrUnder(root, rel);
        }

        /// <summary>
        /// The HashSet is case-insensitive, so no lowercasing is needed here, unlike the other
        /// extension checks.
        /// </summary>
        private static bool IsTextLike(string path) => TextExts.Contains(Path.GetExtension(path));

        /// <summary>Short label for the role a path plays, shown in the attach picker.</summary>
        private static string RoleOf(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            string name = Path.GetFileName(path).ToLowerInvariant();
            return ext switch
            {
                ".kicad_sch" or ".schdoc" or ".sch" => "schematic",
                ".net" or ".cir" or ".sp" => "netlist",
                ".fta" or ".sfit" or ".sfmea" => "artefact",
                ".pdf" => "document",
                ".csv" or ".tsv" => name.Contains("bom") ? "BOM?" : "table",
                ".xls" or ".xlsx" => "spreadsheet",
                _ => string.Empty,
            };
        }

        /// <summary>Pre-checks the files likely to matter most (small table/netlist/JSON text files) so a basic run attaches them without manual selection; the user can untick any.</summary>
        private static bool ShouldPreselect(string path, bool textLike, long size)
        {
            // Only text files within the inline cap start selected, so a preselected file is never
            // truncated.
            if (!textLike || size > PerFileInlineCap)
            {
                return false;
            }

            string ext = Path.GetExtension(path).ToLowerInvariant();
            return ext is ".csv" or ".tsv" or ".net" or ".cir" or ".sp" or ".json";
        }

        /// <summary>Reads up to <paramref name="maxBytes"/> characters of a text file for inlining, marking a truncation so the model knows the listing is partial.</summary>
        private static string ReadTruncated(string path, long maxBytes)
        {
            var info = new FileInfo(path);
            // The size check uses the length in bytes, while truncation counts characters; a file
            // at or under the cap is read whole with no truncation marker.
            if (info.Length <= maxBytes)
            {
                return File.ReadAllText(path);
            }

            using var stream = new StreamReader(path);
            // The cap is taken as a character count here, so a file over the byte limit is cut at
            // 200,000 characters, which can exceed 200,000 bytes once decoded multi-byte text is
            // counted.
            var buffer = new char[maxBytes];
            int read = stream.Read(buffer, 0, buffer.Length);
            return new string(buffer, 0, read) + "\n...[truncated]";
        }

        /// <summary>Extensions the prompt can usefully inline as text — schematics, netlists, tables, sources, scripts.</summary>
        private static readonly HashSet<string> TextExts = new(StringComparer.OrdinalIgnoreCase)
        {
            ".csv", ".tsv", ".txt", ".json", ".net", ".cir", ".sp", ".sch", ".kicad_sch",
            ".kicad_net", ".xml", ".md", ".log", ".asc", ".bom", ".lst", ".rpt", ".yml", ".yaml", ".ini",
        };
    }
}
