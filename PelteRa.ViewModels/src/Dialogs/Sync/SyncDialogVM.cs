using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using LibGit2Sharp;
using Utilities.DotNet.WPF.Commands;
using Utilities.DotNet.Services;
using PelteRa.Assessment.Core.Governance;
using PelteRa.Services.Configuration;
using PelteRa.Services.Git;
using PelteRa.Services.Governance;
using PelteRa.Services.Identity;
using PelteRa.ViewModels.Services.Governance;
using PelteRa.ViewModels.Services.Versioning;

namespace PelteRa.ViewModels.Dialogs.Sync
{
    /// <summary>
    /// How the team server is reached, what the hook kit deliverables are for the connected service, and the server's
    /// branch protection read back for the governed branch. The enforcement tiers are all here: the kit saves the shipped
    /// pre-receive hook and verifier workflows, writes the chosen service's CI template into a working copy, and the
    /// check reads GitHub, GitLab.com and Azure DevOps branch protection back; a self-hosted server takes the
    /// pre-receive hook.
    /// </summary>
    public sealed class SyncDialogVM : INotifyPropertyChanged
    {
        private readonly string m_repoPath;
        private readonly IGitRemoteService m_remote = new GitRemoteService();
        private readonly IGitSyncService m_sync = new GitSyncService();
        private readonly IGitCredentialService m_credentials = new GitCredentialService();
        private readonly IBranchProtectionReader m_protection;

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public SyncDialogVM(string repoPath, IBranchProtectionReader protection = null)
        {
            m_repoPath = repoPath;
            m_protection = protection ?? CompositeBranchProtection.Default;
            // The async commands are disabled while IsBusy is set. Whether they refresh depends on
            // the command type's own re-query of can-execute.
            RefreshCommand = new DelegateCommandAsync(OnRefresh, () => !IsBusy);
            CreateServerCommand = new DelegateCommandAsync(OnCreateServer, () => !IsBusy);
            GetUpdatesCommand = new DelegateCommandAsync(() => RunSync(push: false, busyMessage: "Getting updates…"), () => !IsBusy);
            ShareCommand = new DelegateCommandAsync(() => RunSync(push: true, busyMessage: "Sharing your changes…"), () => !IsBusy);
            // SaveRemoteCommand has no can-execute check, so it can run while a sync is busy.
            SaveRemoteCommand = new DelegateCommand(OnSaveRemote);
            // WriteCiTemplateCommand is enabled only with a remote, since the template chosen
            // depends on RemoteUrl.
            WriteCiTemplateCommand = new DelegateCommand(OnWriteCiTemplate, () => HasRemote);
            SaveHookKitCommand = new DelegateCommand(OnSaveHookKit);
            CheckEnforcementCommand = new DelegateCommandAsync(CheckEnforcementAsync, () => CanCheckEnforcement);
            AbortMergeCommand = new DelegateCommand(OnAbortMerge);
            ResolveConflictsCommand = new DelegateCommand(OnResolveConflicts);
            LoadRemote();
        }

        public ICommand RefreshCommand { get; }
        public ICommand GetUpdatesCommand { get; }
        public ICommand ShareCommand { get; }
        public ICommand SaveRemoteCommand { get; }
        public ICommand AbortMergeCommand { get; }
        public ICommand ResolveConflictsCommand { get; }

        /// <summary>Save a personal access token for the connected server's host, so later syncs, checks and the
        /// branch-protection read-back authenticate without prompting. An empty token is ignored.</summary>
        public void SaveCredentials(string token)
        {
            // The typed host is trimmed, but a host parsed from the URL is used as it comes.
            string host = string.IsNullOrWhiteSpace(CredentialHost) ? HostOf(RemoteUrl) : CredentialHost.Trim();
            if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(token))
            {
                Status = "Enter the server host and an access token first.";
                return;
            }
            // With no user entered the token is stored under the user name "token". The host typed
            // into CredentialHost wins over the one parsed from the URL.
            m_credentials.Store(host, string.IsNullOrWhiteSpace(CredentialUser) ? "token" : CredentialUser.Trim(), token);
            Status = "Saved credentials for " + host + ".";
        }

        // --- Bindings ---

        public string RemoteName
        {
            get => m_remoteName;
            set
            {
                if (string.Equals(m_remoteName, value, System.StringComparison.Ordinal)) { return; }
                m_remoteName = value;
                OnPropertyChanged(nameof(RemoteName));
            }
        }
        private string m_remoteName = "origin";

        public string RemoteUrl
        {
            get => m_remoteUrl;
            set
            {
                if (string.Equals(m_remoteUrl, value, System.StringComparison.Ordinal)) { return; }
                m_remoteUrl = value;
                // CanCheckEnforcement is derived from this value and HasRemote, so its change is
                // raised with theirs.
                OnPropertyChanged(nameof(CanCheckEnforcement));
                OnPropertyChanged(nameof(RemoteUrl));
            }
        }
        private string m_remoteUrl = string.Empty;

        public bool HasRemote
        {
            get => m_hasRemote;
            private set
            {
                if (m_hasRemote == value) { return; }
                m_hasRemote = value;
                OnPropertyChanged(nameof(CanCheckEnforcement));
                OnPropertyChanged(nameof(HasRemote));
            }
        }
        private bool m_hasRemote;

        /// <summary>The folder where "Create team server here" puts the new bare repository — shared with colleagues.</summary>
        public string NewServerFolder
        {
            get => m_newServerFolder;
            set
            {
                if (string.Equals(m_newServerFolder, value, System.StringComparison.Ordinal)) { return; }
                m_newServerFolder = value;
                OnPropertyChanged(nameof(NewServerFolder));
            }
        }
        private string m_newServerFolder = string.Empty;

        /// <summary>Raised when a sync rewrote document files on disk (so an open workspace should reload them).</summary>
        public System.Action FilesOnDiskChanged
        {
            get => m_filesOnDiskChanged;
            set
            {
                if (System.Object.Equals(m_filesOnDiskChanged, value)) { return; }
                m_filesOnDiskChanged = value;
                OnPropertyChanged(nameof(FilesOnDiskChanged));
            }
        }
        private System.Action m_filesOnDiskChanged;

        public string DivergenceText
        {
            get => m_divergenceText;
            private set
            {
                if (string.Equals(m_divergenceText, value, System.StringComparison.Ordinal)) { return; }
                m_divergenceText = value;
                OnPropertyChanged(nameof(DivergenceText));
            }
        }
        private string m_divergenceText = string.Empty;

        public string Status
        {
            get => m_status;
            private set
            {
                if (string.Equals(m_status, value, System.StringComparison.Ordinal)) { return; }
                m_status = value;
                OnPropertyChanged(nameof(Status));
            }
        }
        private string m_status = string.Empty;

        public bool IsBusy
        {
            get => m_isBusy;
            private set
            {
                if (m_isBusy == value) { return; }
                m_isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
            }
        }
        private bool m_isBusy;

        public bool HasConflicts
        {
            get => m_hasConflicts;
            private set
            {
                if (m_hasConflicts == value) { return; }
                m_hasConflicts = value;
                OnPropertyChanged(nameof(HasConflicts));
            }
        }
        private bool m_hasConflicts;

        /// <summary>
        /// The host the access token is saved for; filled from the connected server's URL.
        /// </summary>
        public string CredentialHost
        {
            get => m_credentialHost;
            set
            {
                if (string.Equals(m_credentialHost, value, System.StringComparison.Ordinal)) { return; }
                m_credentialHost = value;
                OnPropertyChanged(nameof(CredentialHost));
            }
        }
        private string m_credentialHost = string.Empty;

        public string CredentialUser
        {
            get => m_credentialUser;
            set
            {
                if (string.Equals(m_credentialUser, value, System.StringComparison.Ordinal)) { return; }
                m_credentialUser = value;
                OnPropertyChanged(nameof(CredentialUser));
            }
        }
        private string m_credentialUser = string.Empty;

        /// <summary>What the enforcement tier promises for the connected hosting, stated plainly (shown before any check has run).</summary>
        public string EnforcementHeadline
        {
            get => m_enforcementHeadline;
            private set
            {
                if (string.Equals(m_enforcementHeadline, value, System.StringComparison.Ordinal)) { return; }
                m_enforcementHeadline = value;
                OnPropertyChanged(nameof(EnforcementHeadline));
            }
        }
        private string m_enforcementHeadline = string.Empty;

        public string EnforcementDetail
        {
            get => m_enforcementDetail;
            private set
            {
                if (string.Equals(m_enforcementDetail, value, System.StringComparison.Ordinal)) { return; }
                m_enforcementDetail = value;
                OnPropertyChanged(nameof(EnforcementDetail));
            }
        }
        private string m_enforcementDetail = string.Empty;

        /// <summary>Asks the user where to save the kit deliverables; returns the chosen folder, or null when cancelled.</summary>
        public System.Func<string> PickFolder
        {
            get => m_pickFolder;
            set
            {
                if (System.Object.Equals(m_pickFolder, value)) { return; }
                m_pickFolder = value;
                OnPropertyChanged(nameof(PickFolder));
            }
        }
        private System.Func<string> m_pickFolder;

        /// <summary>
        /// Writes the connected service's CI template into the repository's working copy — the program never changes
        /// the server's branch rules; committing the file and the one server-side setting stays with the person. The
        /// GitHub Actions workflow also needs the peltera-verify tool fetched the way that repository prefers; the
        /// status says so.
        /// </summary>
        public ICommand WriteCiTemplateCommand { get; }
        private void OnWriteCiTemplate()
        {
            try
            {
                var template = HookKit.CiTemplateFor(RemoteUrl);
                if (template == null)
                {
                    Status = "No CI template ships for this service. GitHub, GitLab.com and Azure DevOps have one; a self-hosted server takes the pre-receive hook kit.";
                    return;
                }
                // The template path uses '/' and is mapped to the platform's separator before
                // being joined to the repository path.
                string destination = System.IO.Path.Combine(m_repoPath, template.Path.Replace('/', System.IO.Path.DirectorySeparatorChar));
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(destination));
                // An existing file at the destination is overwritten. The include file below is
                // not: it is written only when absent, and otherwise the user is told what to add.
                System.IO.File.WriteAllText(destination, template.Content);

                string also = string.Empty;
                if (template.IncludeFile != null && template.IncludeContent != null)
                {
                    // Write the including file alongside only when it isn't already there.
                    string included = System.IO.Path.Combine(m_repoPath, template.IncludeFile);
                    if (!System.IO.File.Exists(included))
                    {
                        System.IO.File.WriteAllText(included, template.IncludeContent);
                        also = $" Also wrote {template.IncludeFile} to include it.";
                    }
                    else
                    {
                        also = $" Add to your {template.IncludeFile}: {template.IncludeHint}";
                    }
                }
                Status = $"Wrote {template.Path} ({template.Service}).{also} {template.Instruction}";
            }
            catch (System.Exception ex)
            {
                Status = "Could not write the CI template: " + ex.Message;
            }
        }

        public ICommand SaveHookKitCommand { get; }
        private void OnSaveHookKit()
        {
            string folder = PickFolder?.Invoke();
            // A cancelled picker, or no picker set, saves nothing and leaves the status unchanged.
            if (folder == null) { return; }
            try
            {
                System.IO.Directory.CreateDirectory(folder);
                System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "pre-receive"), PreReceiveHook);
                System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "peltera-verify.yml"), VerifierWorkflow);
                System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "peltera-verify.gitlab-ci.yml"), GitLabVerifierJob);
                System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "peltera-verify.azure-pipelines.yml"), AzureVerifierJob);

                // Point at this computer's copy of the verifier in the instructions when there is one.
                string verifier = System.IO.Path.Combine(System.AppContext.BaseDirectory, "peltera-verify.exe");
                // The INSTALL.txt line pointing at this computer's verifier is added only when the
                // verifier sits next to the program.
                bool bundled = System.IO.File.Exists(verifier);
                System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "INSTALL.txt"),
                    "1. Copy pre-receive into <bare repository>/hooks/ on the server and make it executable.\n"
                    + "2. Put peltera-verify on the server's PATH (or set PELTERA_VERIFY to its full path)."
                    + (bundled ? $"\n   This computer's copy: {verifier}" : string.Empty)
                    + "\n3. A push that rewrites history or leaves findings is then refused before it lands.\n");
                Status = "Hook kit saved to " + folder + ". See INSTALL.txt there.";
            }
            catch (System.Exception ex)
            {
                Status = "Could not save the hook kit: " + ex.Message;
            }
        }

        public ICommand CheckEnforcementCommand { get; }

        public string EnforcementCheckText
        {
            get => m_enforcementCheckText;
            private set
            {
                if (string.Equals(m_enforcementCheckText, value, System.StringComparison.Ordinal)) { return; }
                m_enforcementCheckText = value;
                OnPropertyChanged(nameof(EnforcementCheckText));
            }
        }
        private string m_enforcementCheckText = string.Empty;

        public bool EnforcementIsWarning
        {
            get => m_enforcementIsWarning;
            private set
            {
                if (m_enforcementIsWarning == value) { return; }
                m_enforcementIsWarning = value;
                OnPropertyChanged(nameof(EnforcementIsWarning));
            }
        }
        private bool m_enforcementIsWarning;

        /// <summary>
        /// The branch the check reads protection for: the branch this clone is tracking on the remote — read from the
        /// repository, so the check and the GitLab project path are never fabricated. With no upstream yet, the
        /// current branch's name is used.
        /// </summary>
        public string GovernedBranch
        {
            get => m_governedBranch;
            private set
            {
                if (string.Equals(m_governedBranch, value, System.StringComparison.Ordinal)) { return; }
                m_governedBranch = value;
                OnPropertyChanged(nameof(GovernedBranch));
            }
        }
        private string m_governedBranch = string.Empty;

        public bool CanCheckEnforcement => HasRemote && m_protection.Supports(RemoteUrl);

        /// <summary>
        /// Reads the server's branch protection back for Team mode's check: GitHub, GitLab.com and Azure DevOps,
        /// each read from the forge's own branch-protection API. The personal access token is the one already saved for
        /// the host — nothing is typed here.
        /// </summary>
        public async Task CheckEnforcementAsync()
        {
            if (!CanCheckEnforcement)
            {
                // With no remote the text is cleared. With an unsupported service a note about the
                // supported services is shown instead.
                EnforcementCheckText = HasRemote ? "Reading branch protection back is supported for GitHub, GitLab.com and Azure DevOps." : string.Empty;
                EnforcementIsWarning = false;
                return;
            }
            try
            {
                string host = HostOf(RemoteUrl);
                var saved = m_credentials.Get(host);
                string token = saved?.Item2;
                // The token may be null when none is saved for the host. The reader is still
                // called and reports an unreachable or unauthenticated result in its Detail.
                var check = await m_protection.ReadAsync(RemoteUrl, GovernedBranch, token);
                EnforcementCheckText = check.Detail;
                // A warning is raised only when the server answered and protection is off. An
                // unreachable server shows its detail without a warning, so an unknown state is
                // not flagged as unprotected.
                EnforcementIsWarning = check.Reachable && !check.IsEnforced;
            }
            catch (System.Exception ex)
            {
                EnforcementCheckText = "Could not read the branch protection: " + ex.Message;
                EnforcementIsWarning = false;
            }
        }

        /// <summary>The governed branch comes from the repository when it is readable: the upstream this clone tracks
        /// (so the GitLab project path and the read-back are always this branch), else the current branch's name.</summary>
        private void RefreshGovernedBranch()
        {
            try
            {
                var status = m_sync.GetStatus(m_repoPath);
                string upstream = status.HasUpstream ? status.Upstream ?? string.Empty : string.Empty;
                // The remote name ends at the first slash, so "origin/feature/x" gives
                // "feature/x", a branch name that itself has slashes. A slash at index 0 or none
                // at all falls through to the checked-out branch.
                int slash = upstream.IndexOf('/');  // "origin/main" — the branch is what follows the remote's name.
                if (slash > 0)
                {
                    GovernedBranch = upstream[(slash + 1)..];
                    return;
                }
                // No upstream yet: default to the checked-out branch, so the user still reads back the branch they
                // are about to govern rather than a guess.
                using var repo = new LibGit2Sharp.Repository(m_repoPath);
                GovernedBranch = repo.Head.FriendlyName;
            }
            catch (System.Exception)
            {
                // Any failure reading the repository, including an unborn or detached head, falls
                // back to "main", so the read-back always has a branch name to ask about.
                GovernedBranch = "main";
            }
        }

        // --- Branch-protection enforcement the hosting allows ---

        /// <summary>The hook kit's files, written as shipped.</summary>
        private const string PreReceiveHook = """
            #!/bin/sh
            # PelteRa governance pre-receive hook (docs/plans/GOVERNANCE-POLICY.md §5.3).
            #
            # Refuses any non-fast-forward update or deletion of a branch, and verifies the pushed state of the
            # project's governance records (seals, sign-offs, policy, trust records, waivers, commit signatures,
            # activity-log chain) with peltera-verify. A rejected push prints the reasons to the pusher.
            #
            # Install: copy this file to <bare repository>/hooks/pre-receive and make it executable; put
            # peltera-verify on the server's PATH, or set PELTERA_VERIFY to its full path.
            exec "${PELTERA_VERIFY:-peltera-verify}" --hook --git "${GIT_DIR:-.}"

            """;

        private const string VerifierWorkflow = """
            # PelteRa governance check for GitHub Actions (docs/plans/GOVERNANCE-POLICY.md §5.3, SaaS tier).
            #
            # Runs peltera-verify against the pull request's checkout and fails the check on any finding. Make it a
            # required status check and forbid force-pushes in the branch protection of the governed branch: that is what
            # turns this from a report into enforcement at merge time.
            #
            # Point PELTERA_VERIFY_URL at the peltera-verify release for your platform (a self-contained zip), or replace
            # the download step with `dotnet run --project Sources/PelteRa.Verify` when the tool's sources are available.
            name: PelteRa governance

            on:
              pull_request:
                branches: [ main ]

            jobs:
              verify:
                name: PelteRa governance   # the required status check's name; Team server settings looks for it
                runs-on: windows-latest
                steps:
                  - uses: actions/checkout@v4
                    with:
                      fetch-depth: 0
                  - name: Fetch peltera-verify
                    shell: pwsh
                    run: |
                      Invoke-WebRequest -Uri $env:PELTERA_VERIFY_URL -OutFile peltera-verify.zip
                      Expand-Archive peltera-verify.zip -DestinationPath .peltera-verify
                    env:
                      PELTERA_VERIFY_URL: ${{ vars.PELTERA_VERIFY_URL }}
                  - name: Verify governance records
                    shell: pwsh
                    run: .\.peltera-verify\peltera-verify.exe . --commits 500

            """;

        private const string GitLabVerifierJob = """
            # PelteRa governance check for GitLab CI (docs/plans/GOVERNANCE-POLICY.md §5.3, SaaS tier).
            #
            # Runs peltera-verify against the merge request's checkout and fails the pipeline on any finding. Protect the
            # governed branch (no force-push) and turn on "Pipelines must succeed" in the project's merge request settings:
            # that is what turns this from a report into enforcement at merge time.
            #
            # Include this file from .gitlab-ci.yml:
            #   include:
            #     - local: '/.gitlab/peltera-verify.yml'
            #
            # Point PELTERA_VERIFY_URL (a CI/CD variable) at the peltera-verify release for your platform (a
            # self-contained zip). The job runs on GitLab's Windows runners; with a Linux build of the tool, drop the tag and
            # use a Linux image instead.
            peltera-governance:
              stage: test
              tags: [ saas-windows-medium-amd64 ]
              rules:
                - if: $CI_PIPELINE_SOURCE == "merge_request_event"
                - if: $CI_COMMIT_BRANCH == $CI_DEFAULT_BRANCH
              variables:
                GIT_DEPTH: 0
              script:
                - Invoke-WebRequest -Uri $env:PELTERA_VERIFY_URL -OutFile peltera-verify.zip
                - Expand-Archive peltera-verify.zip -DestinationPath .peltera-verify
                - .\.peltera-verify\peltera-verify.exe . --commits 500

            """;

        private const string AzureVerifierJob = """
            # PelteRa governance check for Azure Pipelines (docs/plans/GOVERNANCE-POLICY.md §5.3, SaaS tier).
            #
            # Runs peltera-verify against the pull request's checkout and fails the run on any finding. Create a pipeline
            # from this file, make it a blocking build validation policy on the governed branch, and deny "Force push
            # (rewrite history)" on that branch for everyone: that is what turns this from a report into enforcement at
            # merge time.
            #
            # Set PELTERA_VERIFY_URL (a pipeline variable) to the peltera-verify release for your platform (a
            # self-contained zip), or replace the download step with `dotnet run --project Sources/PelteRa.Verify` when
            # the tool's sources are available.
            trigger: none

            pr:
              branches:
                include: [ main ]

            pool:
              vmImage: windows-latest

            steps:
              - checkout: self
                fetchDepth: 0
              - pwsh: |
                  Invoke-WebRequest -Uri $env:PELTERA_VERIFY_URL -OutFile peltera-verify.zip
                  Expand-Archive peltera-verify.zip -DestinationPath .peltera-verify
                displayName: Fetch peltera-verify
                env:
                  PELTERA_VERIFY_URL: $(PELTERA_VERIFY_URL)
              - pwsh: .\.peltera-verify\peltera-verify.exe . --commits 500
                displayName: PelteRa governance

            """;

        /// <summary>The tier text the dialog shows, resolved from the connected remote's host.</summary>
        public static (string Headline, string Detail) DescribeEnforcement(string remoteUrl)
            => HookKit.Describe(HookKit.TierOf(remoteUrl));

        private void RefreshEnforcement()
        {
            // Without a remote, the tier description is looked up for null so the headline
            // describes the unconnected state rather than a stale URL.
            var description = DescribeEnforcement(HasRemote ? RemoteUrl : null);
            EnforcementHeadline = description.Headline;
            EnforcementDetail = description.Detail;
            // The governed branch is refreshed before any check, because the automatic check below
            // reads GovernedBranch.
            RefreshGovernedBranch();

            // Clear any result from a previous remote, and refresh the button.
            EnforcementCheckText = string.Empty;
            EnforcementIsWarning = false;
            (CheckEnforcementCommand as IDelegateCommand)?.RaiseCanExecuteChanged();

            // With a token already saved for the host, check now instead of waiting for a press.
            if (CanCheckEnforcement
                && m_credentials.Get(HostOf(RemoteUrl)) != null)
            {
                // The check is started without awaiting it, so refreshing is not held up by the
                // network. Its own catch keeps an exception from escaping unobserved.
                _ = CheckEnforcementAsync();
            }
        }

        private async Task OnRefresh()
        {
            IsBusy = true;
            Status = "Checking the server…";
            try
            {
                var creds = m_credentials.ForUrl(RemoteUrl);
                // The fetch runs off the UI thread. UpdateDivergence then runs back on the calling
                // context, after the await.
                await Task.Run(() => m_remote.Fetch(m_repoPath, RemoteName, creds));
                UpdateDivergence();
                Status = "Checked the server.";
            }
            catch (System.Exception ex)
            {
                Status = "Could not reach the server: " + ex.Message;
            }
            finally { IsBusy = false; }
        }

        /// <summary>Whether the last RunSync ended with the history on the server.</summary>
        private bool m_lastSyncPublished;

        private async Task RunSync(bool push, string busyMessage)
        {
            m_lastSyncPublished = false;
            // Sharing is a governed save like any other: ask the policy first; a waiver it grants is spent once the
            // share has gone through.
            string shareWaiver = null;
            if (push)
            {
                var decision = GovernanceGate.Check("records.share");
                // The policy refusal returns before IsBusy is set, so the commands stay enabled
                // and the reason is shown as the status. Getting updates never asks the policy.
                if (!decision.Allowed) { Status = decision.Reason; return; }
                shareWaiver = decision.WaiverId;
            }

            IsBusy = true;
            Status = busyMessage;
            try
            {
                var creds = m_credentials.ForUrl(RemoteUrl);
                // Credentials are taken for the URL before the background task, so the task does
                // not read view-model state.
                var result = await Task.Run(() => m_sync.Sync(m_repoPath, push, creds));
                Status = Describe(result);
                m_lastSyncPublished = result.Outcome is SyncOutcome.Pushed or SyncOutcome.PulledAndPushed or SyncOutcome.UpToDate;
                if (shareWaiver != null
                    && result.Outcome is SyncOutcome.Pushed or SyncOutcome.PulledAndPushed)
                {
                    new ProjectWaiverService().Consume(m_repoPath, CurrentUser.Load(), shareWaiver, "share");
                }
                HasConflicts = result.Outcome == SyncOutcome.Conflicts;
                UpdateDivergence();
                // Conflicts count as a disk change because the merge has already written
                // marker-laden files into the working copy. Pushed and UpToDate leave the working
                // copy as it was, so no reload is raised.
                if (result.Outcome is SyncOutcome.Pulled or SyncOutcome.PulledAndPushed or SyncOutcome.Conflicts)
                {
                    FilesOnDiskChanged?.Invoke();
                }
            }
            catch (System.Exception ex)
            {
                Status = "Sync failed: " + ex.Message;
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Settle the recorded conflicts by a per-document decision, then finish the sync. A `.strdoc` with all three
        /// versions in Git's object store opens the structured decisions dialog; one whose versions aren't all there
        /// falls back to a side-by-side compare over the versions Git kept; any other document uses the whole-file
        /// keep-mine / take-theirs / merge-externally choice. The chosen text is staged.
        /// </summary>
        private void OnResolveConflicts()
        {
            try
            {
                int resolved = 0;
                string theirAuthor = m_sync.GetIncomingAuthorName(m_repoPath);
                foreach (string rel in m_sync.GetConflictedPaths(m_repoPath))
                {
                    if (!rel.EndsWith(".strdoc", System.StringComparison.OrdinalIgnoreCase))
                    {
                        if (DecideKeepOrTake(rel, theirAuthor)) { resolved++; }
                        continue;
                    }
                    var versions = m_sync.GetConflictVersions(m_repoPath, rel);
                    EDecided decided = DecideStructured(rel, versions, theirAuthor);
                    // An abandoned document is not offered the side-by-side compare; it stays
                    // conflicting for a later pass.
                    if (decided == EDecided.Abandoned) { continue; }                       // open this one later
                    // Only a document that could not be read structurally gets the side-by-side
                    // compare, and it counts as resolved only when that compare leaves no markers.
                    if (decided == EDecided.NotStructured && !DecideSideBySide(rel, versions)) { continue; }
                    resolved++;
                }

                // The conflicted paths are read again rather than counted, because an abandoned or
                // skipped document keeps its conflict. The merge is committed only when none
                // remain, which means a partial pass never commits.
                var remaining = m_sync.GetConflictedPaths(m_repoPath);
                if (remaining.Count == 0)
                {
                    // Committing here does not push; the status tells the user to Share, which
                    // goes through the governance gate.
                    m_sync.CommitMerge(m_repoPath, "Merge updates from the server");
                    HasConflicts = false;
                    Status = $"Applied your decisions to {resolved} document(s). Share to publish.";
                    UpdateDivergence();
                }
                else
                {
                    Status = "Still to decide: " + string.Join(", ", remaining);
                }

                if (resolved > 0) { FilesOnDiskChanged?.Invoke(); }
            }
            catch (System.Exception ex)
            {
                Status = "Could not apply your decisions: " + ex.Message;
            }
        }

        /// <summary>What one document's structured merge decision ended in — every outcome but Settled leaves the
        /// document to be decided later, so it is not counted as applied.</summary>
        private enum EDecided { Settled, Abandoned, NotStructured }

        /// <summary>
        /// Settle one .strdoc at the structured level: open the merge dialog when its three versions are in Git's
        /// object store, or, when a version is missing or the file cannot be read structurally, leave it to the
        /// side-by-side compare.
        /// </summary>
        private EDecided DecideStructured(
            string rel, ConflictVersions v, string otherAuthor)
        {
            // All three versions are required for the structured merge. An added/added conflict
            // has no base, so it goes to the side-by-side compare.
            if (v.Base is null || v.Ours is null || v.Theirs is null)
            {
                return EDecided.NotStructured;                                  // an absent side gets the side-by-side compare
            }

            Dialogs.Versioning.StrDocMergeVM merge;
            try
            {
                merge = new Dialogs.Versioning.StrDocMergeVM(v.Base, v.Ours, v.Theirs, Path.GetFileName(rel), otherAuthor);
            }
            catch
            {
                return EDecided.NotStructured;                                  // not a structured syntax tree (or unreadable)
            }

            string text;
            if (merge.IsClean)
            {
                text = merge.Apply();                                         // nothing to decide — settle silently
            }
            else
            {
                var dialogService = Utilities.DotNet.Services.ServiceProvider.GetGlobalService<IStrDocDecisionsDialogService>();
                text = dialogService.ShowDecisions(merge);
                if (text is null) { return EDecided.Abandoned; }              // dismissed — decide this one later
            }

            // A structured result that still holds a conflict marker is not staged, so a
            // half-decided document stays conflicting instead of being committed with markers.
            if (text.Contains("<<<<<<<")) { return EDecided.Abandoned; }      // markers left — decide this one later
            m_sync.StageResolved(m_repoPath, rel, text);
            return EDecided.Settled;
        }

        /// <summary>
        /// Settle a .strdoc a merge left with markers, over the versions Git kept for it — when not all three sides are
        /// in the index (so no structured dialog), whether or not a common base exists: an added/added conflict has
        /// none. The compare dialog shows mine beside theirs with the result file open to edit below;
        /// a result without markers is what gets staged.
        /// </summary>
        private bool DecideSideBySide(string rel, ConflictVersions v)
        {
            var compareService = Utilities.DotNet.Services.ServiceProvider.GetGlobalService<IStrDocCompareDialogService>();
            string resultFile = Path.Combine(m_repoPath, rel.Replace('/', Path.DirectorySeparatorChar));
            compareService.ShowCompare(
                v.Ours ?? string.Empty, $"Mine — {Path.GetFileName(rel)}",
                resultFile,
                v.Theirs ?? string.Empty, "The version from the team server", null);

            // The result is read back from the working file the compare dialog edited. A file
            // deleted during the compare stages as empty text rather than failing.
            string result = File.Exists(resultFile) ? File.ReadAllText(resultFile) : string.Empty;
            // Markers still in the file mean the user left it undecided, so nothing is staged and
            // the conflict stays.
            if (result.Contains("<<<<<<<"))
            {
                return false;                                                   // still has markers — decide it later
            }
            m_sync.StageResolved(m_repoPath, rel, result);
            return true;
        }

        /// <summary>
        /// Turn the chosen folder into a new, empty, shareable team server: a bare repository there, wired as the
        /// remote, then the current history published to it. The folder can be anywhere everyone can reach —
        /// including a network share.
        /// </summary>
        public ICommand CreateServerCommand { get; }

        private async Task OnCreateServer()
        {
            string folder = NewServerFolder?.Trim() ?? string.Empty;
            if (folder.Length == 0)
            {
                Status = "Choose the folder where the team server will live (a shared folder everyone can reach).";
                return;
            }

            IsBusy = true;
            Status = "Creating the team server…";
            try
            {
                string serverPath = await Task.Run(() =>
                {
                    // A folder that already ends in .git is used as-is; otherwise name the server after this project.
                    string target = folder;
                    if (!target.EndsWith(".git", System.StringComparison.OrdinalIgnoreCase))
                    {
                        target = System.IO.Path.Combine(folder, new System.IO.DirectoryInfo(m_repoPath).Name + ".git");
                    }
                    return m_remote.CreateBareRepository(target);
                });

                // Repoint a connection of the same name rather than leaving a stale one beside the new one.
                if (m_remote.GetRemotes(m_repoPath).Any(r => r.Name == RemoteName))
                {
                    m_remote.RemoveRemote(m_repoPath, RemoteName);
                }
                m_remote.AddRemote(m_repoPath, RemoteName, serverPath);
                RemoteUrl = serverPath;
                HasRemote = true;
            }
            catch (System.Exception ex)
            {
                Status = "Could not create the team server: " + ex.Message;
                IsBusy = false;
                return;
            }
            // IsBusy is cleared before RunSync because RunSync sets and clears it itself. The
            // catch clears it too, since it returns early.
            IsBusy = false;

            // Publish the current history so colleagues have something to get.
            await RunSync(push: true, busyMessage: "Publishing your history to the new server…");
            // RunSync records whether the history reached the server, so a refused or failed
            // publish keeps the status it reported.
            if (m_lastSyncPublished && !HasConflicts && !Status.StartsWith("Sync failed"))
            {
                Status = $"Team server created at '{RemoteUrl}' and your history published. Colleagues connect by pasting this same path in their Team server settings.";
            }
        }

        /// <summary>Per-document choice for a non-.strdoc conflict: keep mine, take theirs, merge externally through the
        /// machine's detected external tool (when any and the document is text), or leave it to decide later (true when resolved).</summary>
        private bool DecideKeepOrTake(string rel, string otherAuthor)
        {
            string otherName = string.IsNullOrEmpty(otherAuthor) ? "someone else" : otherAuthor;
            ConflictVersions versions = m_sync.GetConflictVersions(m_repoPath, rel);
            // The three-file handoff presumes text; binary documents never reach it.
            ExternalMergeTool tool = LooksBinary(rel, versions) ? null : ExternalMergeTools.Detect();
            EConflictChoice choice = Utilities.DotNet.Services.ServiceProvider
                .GetGlobalService<IConflictChoiceDialogCreator>()
                .Show(rel, otherName, tool?.Name);

            switch (choice)
            {
                case EConflictChoice.KeepMine:
                    m_sync.StageResolvedSide(m_repoPath, rel, keepOurs: true);
                    return true;
                case EConflictChoice.TakeTheirs:
                    m_sync.StageResolvedSide(m_repoPath, rel, keepOurs: false);
                    return true;
                case EConflictChoice.MergeExternally:
                    return RunExternalMerge(rel, versions, tool);
                default:
                    return false;
            }
        }

        /// <summary>Hands a text document's base/mine/theirs to the detected external tool and stages its result when
        /// the tool saved one; otherwise the document stays conflicting, reported in the status. The temporary files
        /// are removed afterwards.</summary>
        private bool RunExternalMerge(string rel, ConflictVersions versions, ExternalMergeTool tool)
        {
            string tempDir = Path.Combine(Path.GetTempPath(), "PelteRa-merge-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            try
            {
                string fileName = Path.GetFileName(rel);
                string basePath = Path.Combine(tempDir, "BASE_" + fileName);
                string minePath = Path.Combine(tempDir, "MINE_" + fileName);
                string theirsPath = Path.Combine(tempDir, "THEIRS_" + fileName);
                string resultPath = Path.Combine(tempDir, fileName);

                File.WriteAllText(basePath, versions.Base ?? string.Empty);
                File.WriteAllText(minePath, versions.Ours ?? string.Empty);
                File.WriteAllText(theirsPath, versions.Theirs ?? string.Empty);
                // The result file starts as a copy of mine, so a tool that saves without changes
                // stages mine.
                File.WriteAllText(resultPath, versions.Ours ?? string.Empty);

                // A false return leaves the document conflicting and overwrites Status with the
                // reason. A later status from OnResolveConflicts replaces that message.
                if (!ExternalMergeTools.RunThreeWayMerge(tool, basePath, minePath, theirsPath, resultPath))
                {
                    Status = $"The merge tool did not save a settled result for '{rel}' — it stays to decide.";
                    return false;
                }

                m_sync.StageResolved(m_repoPath, rel, File.ReadAllText(resultPath));
                return true;
            }
            catch (System.Exception ex)
            {
                Status = $"Could not run the merge tool on '{rel}': {ex.Message}";
                return false;
            }
            finally
            {
                // Failing to delete the temp folder is ignored, since the tool may still hold the
                // files open. The folder is then left behind in the temp directory.
                try { Directory.Delete(tempDir, recursive: true); } catch { /* the user may still be merging */ }
            }
        }

        /// <summary>Binary documents are never merged as text.</summary>
        private static bool LooksBinary(string rel, ConflictVersions versions)
        {
            string extension = Path.GetExtension(rel).ToLowerInvariant();
            // Known binary extensions are decided by name alone. Any other file counts as binary
            // only when its text holds a NUL.
            if (extension is ".sfit" or ".jpeg" or ".xlsx" or ".docx" or ".sfmea" or ".fta"
                or ".png" or ".pdf" or ".jpg" or ".gif" or ".bmp" or ".zip" or ".reqifz")
            {
                return true;
            }
            // Mine is sampled first and theirs only when mine is absent, e.g. a file deleted here;
            // a file with neither version is treated as text.
            string sample = versions.Ours ?? versions.Theirs ?? string.Empty;
            return sample.Contains('\0');                                      // a NUL means binary content to Git too
        }

        /// <summary>Step away from a conflicted merge without losing anything — back to how things were.</summary>
        private void OnAbortMerge()
        {
            try
            {
                m_sync.AbortMerge(m_repoPath);
                HasConflicts = false;
                Status = "Cancelled — your documents are back to how they were.";
                UpdateDivergence();
                FilesOnDiskChanged?.Invoke();
            }
            catch (System.Exception ex)
            {
                Status = "Could not cancel: " + ex.Message;
            }
        }

        private void OnSaveRemote()
        {
            if (string.IsNullOrWhiteSpace(RemoteUrl))
            {
                Status = "Enter the server URL first.";
                return;
            }
            try
            {
                // Replace an existing remote of the same name.
                if (m_remote.GetRemotes(m_repoPath).Any(r => r.Name == RemoteName))
                {
                    m_remote.RemoveRemote(m_repoPath, RemoteName);
                }
                // The URL is stored trimmed, but RemoteUrl keeps whatever was typed.
                m_remote.AddRemote(m_repoPath, RemoteName, RemoteUrl.Trim());
                CredentialHost = HostOf(RemoteUrl);
                HasRemote = true;
                UpdateDivergence();
                RefreshEnforcement();
                Status = $"Saved server '{RemoteName}'. Use 'Check server' to verify the connection (save an access token below first if the server needs one).";
            }
            catch (System.Exception ex)
            {
                Status = "Could not save the server: " + ex.Message;
            }
        }

        private void LoadRemote()
        {
            try
            {
                var remotes = m_remote.GetRemotes(m_repoPath);
                // "origin" is preferred when present; otherwise the first remote the service lists
                // is used.
                var existing = remotes.FirstOrDefault(r => r.Name == "origin") ?? remotes.FirstOrDefault();
                if (existing != null)
                {
                    RemoteName = existing.Name;
                    RemoteUrl = existing.Url;
                    CredentialHost = HostOf(existing.Url);
                }
                HasRemote = existing != null;
                // Conflicts left by an earlier session are picked up on open, so Resolve and
                // Cancel are available straight away.
                HasConflicts = m_sync.GetConflictedPaths(m_repoPath).Count > 0;
                UpdateDivergence();
                RefreshEnforcement();
            }
            catch (System.Exception ex)
            {
                Status = "Could not read the repository: " + ex.Message;
            }
        }

        private void UpdateDivergence()
        {
            try
            {
                var status = m_sync.GetStatus(m_repoPath);
                DivergenceText = status.HasUpstream
                    ? $"Tracking {status.Upstream}  ·  {status.Ahead} to share, {status.Behind} to get."
                    : "No team branch is tracked yet — Share to publish this branch.";
            }
            catch (System.Exception ex)
            {
                DivergenceText = "(status unavailable: " + ex.Message + ")";
            }
        }

        private static string Describe(SyncResult r) => r.Outcome switch
        {
            SyncOutcome.UpToDate => "Already up to date.",
            SyncOutcome.Pulled => $"Got {r.Behind} update(s) from the server.",
            SyncOutcome.Pushed => "Shared your changes.",
            SyncOutcome.PulledAndPushed => "Got updates and shared your changes.",
            SyncOutcome.Conflicts => "These documents changed here and on the server:\n  • " + string.Join("\n  • ", r.ConflictedPaths) + "\n\nDecide what to keep in each of them, then Share.",
            SyncOutcome.NoUpstream => "This branch isn't on the server yet — Share to publish it.",
            SyncOutcome.NoRemote => "No server is configured yet — connect to an existing one or create a new one right here.",
            _ => string.IsNullOrEmpty(r.Message) ? "Sync failed." : r.Message,
        };

        private static string HostOf(string url)
        {
            try { return new System.Uri(url).Host; }
            catch { int at = url.IndexOf('@'); int colon = url.IndexOf(':'); return at >= 0 && colon > at ? url[(at + 1)..colon] : string.Empty; }
        }
    }
}
