/*
 * Lists the sealed baselines of the open project's repository and runs the actions on them:
 * create, verify, sign, export an evidence pack, and diff the open document across baselines.
 * Everything is resolved from the workspace's current project through its discovered repository
 * root, and the list reloads whenever that project changes. Governed actions first go through
 * Gate, which either returns a permit, possibly carrying a waiver or delegation id, or shows a
 * refusal and returns null. A granted waiver is consumed with the user and repository it applied
 * to. Each versioning call builds a fresh service whose signing comes from the trust store and the
 * current user.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

using PelteRa.Assessment.Core.Governance;
using PelteRa.Assessment.Core.Versioning;
using PelteRa.Models.Projects;
using PelteRa.Services.Git;
using PelteRa.Services.Governance;
using PelteRa.Services.Identity;

using PelteRa.ViewModels.Dialogs.Versioning;
using PelteRa.ViewModels.Services.FileDiff;
using PelteRa.ViewModels.Services.Versioning;

using Utilities.DotNet.Services;
using Utilities.DotNet.WPF.Commands;
using Utilities.DotNet.Collections.Observables;


namespace PelteRa.ViewModels.ToolPanes.Baselines
{
    /// <summary>
    /// Folder-level version control — baselines as the chapters of a project's
    /// recorded history. Saving stays the everyday act; a baseline is a
    /// deliberate, sealed commitment that the project has reached a documented
    /// state, and the seal is tamper-evident and chained.
    /// </summary>
    public sealed class BaselinesVM : ToolPaneVM
    {
        #region Fields

        /// <summary>
        /// Row chosen in the table; every per-baseline command reads it and does nothing, or shows
        /// a hint, while it is null.
        /// </summary>
        private BaselineEntryVM            m_selectedBaseline        = null;
        /// <summary>
        /// Left side of Compare with Marked; it stays set until marked again, even after Refresh
        /// replaces the rows.
        /// </summary>
        private BaselineEntryVM            m_markedBaseline          = null;
        /// <summary>
        /// Services are created per pane instance rather than resolved from the service provider;
        /// the dialogs, by contrast, are.
        /// </summary>
        private readonly IGitService       m_gitService              = new GitService();
        private readonly IFileHistoryService m_fileHistoryService    = new GitHistoryService();
        private readonly ProjectTrustService m_trust = new ProjectTrustService();
        private readonly ProjectWaiverService m_waivers = new ProjectWaiverService();

        #endregion
        #region Properties

        public override string         Title             => "Baselines";
        public override string         ContentId         => Title;

        /// <summary>
        /// Refilled in place by Refresh, so bindings keep the same collection instance.
        /// </summary>
        public ObservableCollection<BaselineEntryVM> Baselines { get; } = new ObservableCollection<BaselineEntryVM>();

        public BaselineEntryVM SelectedBaseline
        {
            get => m_selectedBaseline;
            set
            {
                // Reference-equal assignments raise no notification; OnMarkForCompare relies on
                // raising it itself for that case.
                if (Equals(m_selectedBaseline, value))
                    return;

                m_selectedBaseline = value;
                OnPropertyChanged(nameof(SelectedBaseline));
            }
        }

        /// <summary>
        /// A second baseline held aside for "Compare with Marked".
        /// </summary>

        public BaselineEntryVM MarkedBaseline
        {
            get => m_markedBaseline;
            set
            {
                if (Equals(m_markedBaseline, value))
                    return;

                m_markedBaseline = value;
                OnPropertyChanged(nameof(MarkedBaseline));
            }
        }

        /// <summary>
        /// Count-derived properties aren't notified by the collection;
        /// RaiseCollectionDependentProperties must follow each reload.
        /// </summary>
        public bool            HasBaselines      => Baselines.Count > 0;

        public int             BaselineCount     => Baselines.Count;

        public ICommand        RefreshCommand             { get; }
        public ICommand        CreateBaselineCommand      { get; }
        public ICommand        VerifyIntegrityCommand     { get; }
        public ICommand        SignCommand                { get; }
        public ICommand        ExportEvidencePackCommand  { get; }
        public ICommand        CompareWithCurrentCommand  { get; }
        public ICommand        MarkForCompareCommand      { get; }
        public ICommand        CompareWithMarkedCommand   { get; }
        public ICommand        CloseCommand               { get; }

        #endregion

        #region Constructors

        public BaselinesVM(WorkspaceVM workspace)
            : base(workspace)
        {
            RefreshCommand             = new DelegateCommand(OnRefresh);
            CreateBaselineCommand      = new DelegateCommand(OnCreateBaseline);
            VerifyIntegrityCommand     = new DelegateCommand(OnVerifyIntegrity);
            SignCommand                = new DelegateCommand(OnSign);
            ExportEvidencePackCommand  = new DelegateCommandAsync(OnExportEvidencePackAsync, false);
            CompareWithCurrentCommand  = new DelegateCommand(OnCompareWithCurrent);
            MarkForCompareCommand      = new DelegateCommand(OnMarkForCompare);
            CompareWithMarkedCommand   = new DelegateCommand(OnCompareWithMarked);
            // Closing only hides the pane; the instance, its subscription and its rows stay alive.
            CloseCommand               = new DelegateCommand(() => Workspace.VersionsTool.IsVisible = false);

            // Ties the list to the open project; Dispose removes this handler.
            Workspace.PropertyChanged += OnWorkspacePropertyChanged;
        }

        #endregion
        #region ToolPaneVM Overrides

        protected override void Dispose(bool disposing)
        {
            // Detached whether or not disposing, so a finalized or disposed pane no longer reloads
            // on project changes.
            Workspace.PropertyChanged -= OnWorkspacePropertyChanged;

            if (disposing)
            {
                // Nothing of the previous project's baselines is kept once
                // the pane is disposed.
                Baselines.Clear();
            }

            base.Dispose(disposing);
        }

        #endregion

        #region Operations

        /// <summary>
        /// The governance permit for a local process: allowed, allowed under a
        /// waiver (returned), or stopped (null). The workspace asks it for a document's
        /// <paramref name="path"/> too.
        /// </summary>
        internal PolicyDecision Gate(string capability, string caption, string path = null)
        {
            // An allowed decision goes back unchanged, and callers read its WaiverId and
            // DelegationId from it.
            PolicyDecision decision = Services.Governance.GovernanceGate.Check(capability, path);

            if (decision.Allowed)
                return decision;

            // With no open project there is nowhere to file a waiver, so the refusal falls through
            // to the plain message.
            string repo = GetCurrentRepoPath();

            // Short-circuiting means the Yes/No question is shown only when a waiver is possible
            // and a repository exists; answering No also lands on the plain message.
            if (decision.WaiverPossible &&
                repo != null &&
                MessageBox.Show(decision.Reason + "\n\nRequest a waiver for this?", caption,
                                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // Requesting a waiver doesn't permit this attempt; the method still returns null
                // below.
                ServiceProvider.GetGlobalService<Services.Governance.IWaiverDialogService>()
                               .RequestWaiver(repo, capability, path, decision.Reason);
            }
            else
            {
                MessageBox.Show(decision.Reason, caption, MessageBoxButton.OK, MessageBoxImage.Information);
            }

            // Null is the only "stop" signal; every caller returns at once on it.
            return null;
        }

        string GetCurrentRepoPath()
        {
            // The baselines are always those of the open project, whatever
            // document or folder happens to be selected.

            IProject project = Workspace.CurrentProject;

            // Rooted at the project's container folder, so a project folder inside a larger
            // repository resolves to that repository's root.
            return project != null ? m_gitService.DiscoverRepositoryRoot(project.ContainerFullPath) : null;
        }

        void RaiseCollectionDependentProperties()
        {
            OnPropertyChanged(nameof(HasBaselines));
            OnPropertyChanged(nameof(BaselineCount));
        }

        /// <summary>
        /// (Re)load the chapters of this project's history.
        /// </summary>

        public void Refresh()
        {
            // Cleared before anything can fail, so a missing project or a load error leaves no
            // rows from the previous project.
            Baselines.Clear();

            string repoPath = GetCurrentRepoPath();

            if (repoPath == null)
            {
                RaiseCollectionDependentProperties();
                return;
            }

            try
            {
                // Rows are appended one by one; if listing throws partway, the rows added so far
                // stay in the table.
                foreach (BaselineRecord b in Versioning(repoPath).ListBaselines(repoPath))
                    Baselines.Add(new BaselineEntryVM(b));
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to load baselines:\n" + ex.Message,
                                "Baselines", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Raised on every path, including after an error, so HasBaselines and BaselineCount
            // match whatever the table holds.
            RaiseCollectionDependentProperties();
        }

        /// <summary>
        /// Verify every listed baseline's seal. Returns how many verified and how many
        /// failed, so the caller can fold that into its own summary.
        /// </summary>
        public (int Verified, int Failed) VerifyAllSeals()
        {
            string repo = GetCurrentRepoPath();
            // No project means nothing is checked, not a failure.
            if (repo == null) return (0, 0);

            int verified = 0, failed = 0;

            foreach (BaselineEntryVM entry in Baselines)
            {
                try
                {
                    // A thrown check counts as a failure, not an abort: for three rows where one
                    // verifies, one reports not Ok and one throws, the result is (1, 2).
                    if (Versioning(repo).VerifyBaseline(repo, entry.Id).Ok) verified++;
                    else failed++;
                }
                catch { failed++; }
            }

            return (verified, failed);
        }

        public void CreateBaseline(string preselectedFolder = null)
        {
            string repoPath = GetCurrentRepoPath();
            IProject project = Workspace.CurrentProject;

            // Both are needed: the repository for the seal and the project for the wizard's name
            // and directory.
            if (repoPath == null || project == null)
            {
                MessageBox.Show(
                    "Open a project that is keeping records to create a baseline.\n\n" +
                    "A baseline is a sealed, hashed snapshot, so the project has to be " +
                    "under version control first.",
                    "Create Baseline", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Before the wizard opens, not after — a blocked attempt should
            // hand the user the guided waiver, and consuming the waiver must
            // happen with the project it was issued for.
            PolicyDecision gate = Gate("baseline.create", "Create Baseline");

            // A null gate has already told the user why.
            if (gate == null)
                return;

            // Consumed here, before the wizard, so the waiver is spent whatever the wizard's
            // outcome.
            if (gate.WaiverId != null)
                m_waivers.Consume(repoPath, PelteRa.Services.Identity.CurrentUser.Load(), gate.WaiverId,
                                  "create baseline");

            try
            {
                var wizardVM = new CreateBaselineWizardVM(
                    repoRoot:              repoPath,
                    projectName:           project.Name,
                    projectDirectory:      project.ContainerFullPath,
                    preselectedFolder:     preselectedFolder);

                // A non-null dialog result means a baseline was written; only then is the list
                // reloaded.
                if (ServiceProvider.GetGlobalService<IBaselineWizardDialogService>()
                                   .ShowBaselineWizard(wizardVM) != null)
                {
                    Refresh();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to create baseline:\n" + ex.Message,
                                "Create Baseline", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        void OnRefresh()
        {
            Refresh();
        }

        void OnCreateBaseline()
        {
            CreateBaseline();
        }

        void OnVerifyIntegrity()
        {
            if (SelectedBaseline == null)
            {
                MessageBox.Show("Select a baseline to verify.",
                                "Verify Integrity", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string repoPath = GetCurrentRepoPath();
            if (repoPath == null)
                return;

            try
            {
                // Re-hash the baselined files and check the seal: the manifest
                // digest, every file against the hash recorded at baseline, the audit
                // chain and every approval signature. A failure names which
                // check tripped.
                IntegrityReport report = Versioning(repoPath).VerifyBaseline(repoPath, SelectedBaseline.Id);

                // Both the text and the icon switch on report.Ok; the failure text is built check
                // by check in IntegrityIssueText.
                MessageBox.Show(
                    report.Ok ? IntegrityOkText() : IntegrityIssueText(report),
                    "Verify integrity — " + SelectedBaseline.Name,
                    MessageBoxButton.OK,
                    report.Ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to verify integrity:\n" + ex.Message,
                                "Verify Integrity", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        void OnSign()
        {
            if (SelectedBaseline == null)
            {
                MessageBox.Show("Select a baseline to sign.",
                                "Sign Baseline", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string repoPath = GetCurrentRepoPath();
            if (repoPath == null)
                return;

            // The refused action gets its own reason and guided next step.
            PolicyDecision gate = Gate("baseline.sign", "Sign Baseline");

            if (gate == null)
                return;

            // Loaded only after the gate passes; the same user is the candidate signer, is
            // enrolled, and consumes the waiver.
            ICurrentUser user = CurrentUser.Load();
            string signerName = user.DisplayName;

            try
            {
                // The project's own four-eyes setting decides how many distinct
                // people must stand behind the seal. Read fresh, so a policy
                // change between two signs bites at once.
                ProjectPolicy policy = new ProjectPolicyService().Load(repoPath).Policy;

                // A missing policy, or one without a baseline.sign rule, falls back to a fixed
                // default requirement.
                PolicyRequirement required = policy?.RequirementOf("baseline.sign")
                                             ?? new PolicyRequirement(0, 1, false);

                // A null manifest gives the judge no existing approvals and no sole contributor to
                // exclude.
                BaselineManifest manifest = Versioning(repoPath).LoadManifest(repoPath, SelectedBaseline.Id);
                TrustStore trust = m_trust.Load(repoPath);

                // The judge decides whether this user may add a signature: a key id is mapped to a
                // user id through the project's trust store (null for no key or an unknown key),
                // and the sole contributor since the previous baseline is passed as the author to
                // exclude.
                RuleVerdict judgement = ProcessRules.JudgeSignature(
                    policy, required, path: null,
                    existing: manifest?.Approvals ?? Array.Empty<ApprovalRecord>(),
                    candidate: new SignerIdentity(user.UserId, user.DisplayName, user.KeyId),
                    lastTouchedBy: manifest == null ? null : Versioning(repoPath).SoleContributor(repoPath, manifest),
                    resolveUserId: (keyId, _) => keyId == null ? null : trust.Find(keyId)?.UserId,
                    underWaiver: gate.WaiverId != null,
                    authorRefusal: "You are the only contributor to what this baseline changed since the previous one — a different person must sign its seal. The policy excludes the author; a waiver can lift that for this one baseline.");

                // A refusal is shown as information and ends the attempt; no waiver is consumed.
                if (!judgement.Ok)
                {
                    MessageBox.Show(judgement.Reason, "Sign Baseline", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The judge's reason can also accompany an allowed signature; it is appended after
                // a blank line, or omitted when empty.
                string note = judgement.Reason.Length == 0 ? string.Empty : "\n\n" + judgement.Reason;

                // Only an explicit OK proceeds; Cancel or closing the box records nothing.
                if (MessageBox.Show(
                        $"Approve and sign baseline \"{SelectedBaseline.Name}\" as {signerName} — {SigningTiers.Label(user.Tier)}?{note}\n\n" +
                        "This records a tamper-evident sign-off over the baseline's content hash.",
                        "Sign Baseline",
                        MessageBoxButton.OKCancel,
                        MessageBoxImage.Question) != MessageBoxResult.OK)
                {
                    return;
                }

                // Before the first signature, or every verification of this
                // project would judge the new key unsigned.
                m_trust.EnsureEnrolled(repoPath, user);

                // Under a waiver the seal records one required signer; otherwise it records the
                // count the judge computed.
                Versioning(repoPath).SignBaseline(repoPath, SelectedBaseline.Id,
                    role:      "Approver",
                    signerName: signerName,
                    intent:    "Approved",
                    waiverId:  gate.WaiverId,
                    requiredSigners: gate.WaiverId != null ? 1 : judgement.Required,
                    delegationId:  gate.DelegationId);

                // Consumed only after SignBaseline returns, so a thrown or cancelled signing
                // leaves the waiver unspent; the baseline id is recorded as what it was used for.
                if (gate.WaiverId != null)
                    m_waivers.Consume(repoPath, user, gate.WaiverId, SelectedBaseline.Id);

                // Reload so the row reflects the new approval.
                Refresh();
            }
            catch (SigningCancelledException)
            {
                // Cancelling the sign-in is a decision, not a failure.
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to sign baseline:\n" + ex.Message,
                                "Sign Baseline", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        Task OnExportEvidencePackAsync()
        {
            // The command row offers the pack for the selected baseline only
            // — no chooser — so an unselected one is a plain no.
            if (SelectedBaseline == null)
            {
                MessageBox.Show(
                    "Select a baseline to export an evidence pack for it.\n\n" +
                    "Records ▸ Export evidence pack… covers every baseline of the project.",
                    "Export evidence pack", MessageBoxButton.OK, MessageBoxImage.Information);
                return Task.CompletedTask;
            }

            // The workspace does the export; this pane only supplies the selected baseline's id
            // and name.
            return Workspace.ExportEvidencePackAsync(SelectedBaseline.Id, SelectedBaseline.Name);
        }

        void OnCompareWithCurrent()
        {
            if (SelectedBaseline == null)
                return;

            string repoPath = GetCurrentRepoPath();
            if (repoPath == null)
                return;

            // The file compared is whichever document tab is selected, not anything chosen in the
            // baselines table.
            DocumentPaneVM pane = Workspace.SelectedDocument;

            if (pane == null)
            {
                MessageBox.Show("Open the document you want to compare against the baseline.",
                                "Compare", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // Both sides through one model: the baseline's committed snapshot
                // of the open document (its Git blob) against the working copy.

                string commitHash = CommitOf(SelectedBaseline);
                // CommitOf is null when there is no repository or the manifest can't be loaded.
                if (commitHash == null)
                {
                    MessageBox.Show("This baseline has no committed snapshot to compare against.",
                                    "Compare", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                string filePath     = pane.Document.File.FullPath;
                string documentName = pane.DocumentName;
                // Decided by extension, case-insensitively; the diff dialog gets it as a flag.
                bool   isStrdoc     = filePath.EndsWith(".strdoc", StringComparison.OrdinalIgnoreCase);

                // The baseline side is read from the repository at the sealed commit.
                string baselineContent = m_fileHistoryService.GetFileContent(repoPath, filePath, commitHash);
                // The current side is read from disk; a deleted working file is passed as null
                // content.
                string currentContent  = File.Exists(filePath) ? File.ReadAllText(filePath) : null;

                ServiceProvider.GetGlobalService<IFileDiffDialogService>()
                               .ShowFileDiff("Baseline: " + SelectedBaseline.Name, baselineContent,
                                             "Current (working copy)", currentContent, documentName, isStrdoc);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to compare with current:\n" + ex.Message,
                                "Compare", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        void OnMarkForCompare()
        {
            // Notify even when the mark is unchanged, so that the table and
            // Compare with Marked follow at once.
            MarkedBaseline = SelectedBaseline;
            // Raised explicitly because the setter stays silent when the same row is marked again.
            OnPropertyChanged(nameof(MarkedBaseline));
        }

        void OnCompareWithMarked()
        {
            if (MarkedBaseline == null)
            {
                MessageBox.Show("Mark a baseline first (Mark for Compare), then select another to compare with.",
                                "Compare", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (SelectedBaseline == null)
                return;

            string repoPath = GetCurrentRepoPath();
            if (repoPath == null)
                return;

            DocumentPaneVM pane = Workspace.SelectedDocument;

            if (pane == null)
            {
                MessageBox.Show("Open the document you want to compare between baselines.",
                                "Compare", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // Both commits are resolved before reading any content; either one missing stops
                // the compare with a single message.
                string markedCommit = CommitOf(MarkedBaseline);
                string selectedCommit = CommitOf(SelectedBaseline);

                if (markedCommit == null || selectedCommit == null)
                {
                    MessageBox.Show("One of the baselines has no committed snapshot to compare against.",
                                    "Compare", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                string filePath     = pane.Document.File.FullPath;
                string documentName = pane.DocumentName;
                bool   isStrdoc     = filePath.EndsWith(".strdoc", StringComparison.OrdinalIgnoreCase);

                // The same file path is read at each commit, marked as the left side and selected
                // as the right side.
                string markedContent   = m_fileHistoryService.GetFileContent(repoPath, filePath, markedCommit);
                string selectedContent = m_fileHistoryService.GetFileContent(repoPath, filePath, selectedCommit);

                ServiceProvider.GetGlobalService<IFileDiffDialogService>()
                               .ShowFileDiff("Baseline: " + MarkedBaseline.Name, markedContent,
                                             "Baseline: " + SelectedBaseline.Name, selectedContent,
                                             documentName, isStrdoc);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to compare baselines:\n" + ex.Message,
                                "Compare", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        void OnWorkspacePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a project switch reloads; other workspace changes, such as the selected
            // document, are ignored.
            if (e.PropertyName == nameof(WorkspaceVM.CurrentProject))
                Refresh();
        }

        /// <summary>
        /// A baseline's committed snapshot — its seal is the Git commit it wrote.
        /// </summary>
        string CommitOf(BaselineEntryVM b)
        {
            string repo = GetCurrentRepoPath();

            // The repository is resolved again on each call rather than taken from the caller.
            return repo != null ? Versioning(repo).LoadManifest(repo, b.Id)?.GitCommit : null;
        }

        // ── Verify result wording ──

        static string IntegrityOkText() =>
            "✓ Integrity verified.\n\n" +
            "Every baselined file still matches its recorded hash, the manifest hash " +
            "is intact, all sign-offs are valid, and the audit chain is unbroken.";

        /// <summary>
        /// Starts with a fixed heading, then adds one bullet per failed check, in the order
        /// manifest, files, sign-offs, audit chain.
        /// </summary>
        static string IntegrityIssueText(IntegrityReport r)
        {
            var sb = new StringBuilder();
            sb.AppendLine("⚠ Integrity check FAILED:");

            if (!r.ManifestHashOk)
                sb.AppendLine("• The manifest metadata has been altered.");

            if (!r.FilesOk)
            {
                sb.AppendLine("• Files changed since the baseline:");

                // Only failing files are listed; a null Actual hash is shown as missing, any other
                // failure as modified.
                foreach (FileIntegrity f in r.Files.Where(f => !f.Ok))
                    sb.AppendLine($"    – {f.Path} ({(f.Actual == null ? "missing" : "modified")})");
            }

            if (!r.SignaturesOk)
                sb.AppendLine("• One or more sign-offs are invalid.");

            // AuditBrokenAtSeq names the first audit entry at which the chain stopped linking.
            if (!r.AuditChainOk)
                sb.AppendLine($"• The audit trail is broken at entry #{r.AuditBrokenAtSeq}.");

            return sb.ToString();
        }

        /// <summary>
        /// A new versioning service per call, with signing chosen for the repository and the
        /// current user as loaded at that moment; a method making several calls builds several
        /// services.
        /// </summary>
        ProjectVersioningService Versioning(string repoPath) => new ProjectVersioningService(
            signing: m_trust.SigningFor(repoPath, PelteRa.Services.Identity.CurrentUser.Load()));
        #endregion
    }
}
