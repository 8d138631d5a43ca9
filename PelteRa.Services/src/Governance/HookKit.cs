using System;

namespace PelteRa.Services.Governance;

/// <summary>A CI template the way it is shown to the team: the content plus the one instruction that matters, "commit this".</summary>
/// <param name="Service">The hosted service the template targets.</param>
/// <param name="Path">Where to commit it, relative to the repository root.</param>
/// <param name="Content">The YAML itself.</param>
/// <param name="Instruction">What making it enforcing takes beyond committing it.</param>
/// <param name="IncludeFile">When committing is not enough because the service renders the YAML: the file that turns a template into an active pipeline.</param>
/// <param name="IncludeContent">The one-line include that belongs in <paramref name="IncludeFile"/>.</param>
/// <param name="IncludeHint">The same idea in words, for the panel.</param>
public sealed record CiTemplate(string Service, string Path, string Content, string Instruction, string? IncludeFile = null, string? IncludeContent = null, string? IncludeHint = null);

/// <summary>Turns a team's remote address into what PelteRa can actually do about its history.</summary>
/// <remarks>
/// Three tiers, because they are not equally enforceable. On a shared folder
/// nothing can refuse a push, so PelteRa only records and shows findings. On a SaaS host PelteRa runs no code, so
/// enforcement is the committed CI template: one status check and branch protection that forbids force-pushes. On a
/// server PelteRa owns, it can install a pre-receive hook that refuses the push itself.
/// </remarks>
public static class HookKit
{
    /// <summary>
    /// The sh hook replaces itself with peltera-verify through exec, so the tool's exit code
    /// becomes the hook's and a non-zero exit refuses the push; PELTERA_VERIFY and GIT_DIR fall
    /// back to the PATH name and the current folder when unset.
    /// </summary>
    public const string PreReceiveScript = """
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

    /// <summary>GitHub Actions status check, committed as <c>.github/workflows/peltera-verify.yml</c> (the Team server panel's "Download GitHub Actions setup").</summary>
    public const string GitHubWorkflowPath = ".github/workflows/peltera-verify.yml";

    /// <summary>
    /// The job's name must stay "PelteRa governance": the instruction in CiTemplateFor tells the
    /// team to make a check by that name required. fetch-depth 0 gives the tool full history, which
    /// --commits 500 relies on.
    /// </summary>
    public const string GitHubActionsTemplate = """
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

    /// <summary>GitLab CI job, committed as <c>.gitlab/peltera-verify.yml</c> and included by <c>.gitlab-ci.yml</c> (<see cref="GitLabCiInclude"/>).</summary>
    public const string GitLabCiPath = ".gitlab/peltera-verify.yml";

    /// <summary>
    /// The text a team pastes into .gitlab-ci.yml; the path inside it must match GitLabCiPath, or
    /// the template is committed but never runs.
    /// </summary>
    public const string GitLabCiInclude = """
        include:
          - local: '/.gitlab/peltera-verify.yml'

        """;

    /// <summary>
    /// GIT_DEPTH 0 asks for a full clone so the tool can walk history; the two rules run the job
    /// for merge requests and for pushes to the default branch.
    /// </summary>
    public const string GitLabCiTemplate = """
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

    /// <summary>Azure Pipelines definition, committed anywhere in the repository and created as a pipeline from it (Git provider: Azure Repos Git, YAML file path).</summary>
    public const string AzurePipelinesPath = "azure-pipelines-peltera-verify.yml";

    /// <summary>
    /// trigger none keeps the pipeline off plain pushes, so it runs only as pull request validation
    /// on main.
    /// </summary>
    public const string AzurePipelinesTemplate = """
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

    /// <summary>Which tier a remote address falls into.</summary>
    public enum ETier
    {
        /// <summary>No remote recorded: records are local to this computer.</summary>
        None,

        /// <summary>A file path or <c>file://</c> address: nothing runs server-side.</summary>
        SharedFolder,

        /// <summary>A hosted service: no PelteRa code runs there, but every host offers a required status check the committed CI template can satisfy (<see cref="CiTemplateFor"/>).</summary>
        SaaS,

        /// <summary>Anything else: a server this team can be expected to install the hook on. The safe default, because the hook is the strictest tier.</summary>
        SelfHosted,
    }

    /// <summary>Classifies a remote address. Deliberately simple: the three tiers differ in what PelteRa can do, and the panel only wants a sentence about each.</summary>
    public static ETier TierOf(string remoteUrl)
    {
        // A null or whitespace-only address counts as no remote rather than throwing.
        var url = (remoteUrl ?? string.Empty).Trim();
        if (url.Length == 0)
        {
            return ETier.None;
        }

        // Order matters: local forms are tested before any host lookup, since a drive path such as
        // C:\repos would otherwise read as the scp form with host "C". Matches UNC paths
        // (\\server\share), file: addresses, drive paths like C:\ or C:/, and rooted Unix paths.
        if (url.StartsWith("\\\\", StringComparison.Ordinal) ||
            url.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ||
            (url.Length > 2 && url[1] == ':' && (url[2] == '\\' || url[2] == '/')) ||
            url.StartsWith("/", StringComparison.Ordinal))
        {
            return ETier.SharedFolder;
        }

        // Suffix matching accepts subdomains such as ssh.dev.azure.com or org.visualstudio.com,
        // and also any host that merely ends in one of these names.
        var host = HostOf(url);
        if (host.EndsWith("github.com", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith("gitlab.com", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith("dev.azure.com", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith("visualstudio.com", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith("bitbucket.org", StringComparison.OrdinalIgnoreCase))
        {
            return ETier.SaaS;
        }

        // Everything unrecognised falls here, including scp addresses of private servers.
        return ETier.SelfHosted;
    }

    /// <summary>The one-line headline and the sentence under it for a tier.</summary>
    public static (string Headline, string Detail) Describe(ETier tier) => tier switch
    {
        ETier.SharedFolder => (
            Headline: "Shared folder: enforcement is detective only",
            Detail: "No process runs on a shared folder, so nothing can refuse a push. Verify all seals and the activity log still record every finding; a git server is needed for a push to be refused."),
        ETier.SaaS => (
            Headline: "Hosted service: enforcement needs a required check",
            Detail: "The service runs no PelteRa hook. Add the CI template (GitHub Actions, GitLab CI or Azure Pipelines) as a required check and forbid force-pushes on the governed branch; then a merge that rewrites history or leaves findings is refused."),
        ETier.SelfHosted => (
            Headline: "Self-hosted server: install the pre-receive hook",
            Detail: "Put the hook kit's pre-receive script into the repository's hooks folder on the server with peltera-verify on its PATH; pushes that rewrite history or leave findings are then refused before they land."),
        _ => (
            Headline: "No team server",
            Detail: "Records are local to this computer."),
    };

    /// <summary>The CI template a host's native status-check mechanism responds to, or <see langword="null"/> when no SaaS template applies (shared folder, self-hosted server, or no remote at all).</summary>
    public static CiTemplate? CiTemplateFor(string remoteUrl)
    {
        // Unlike TierOf, no shared-folder check comes first; such an address yields a host that
        // matches none of the suffixes and so returns null. Bitbucket counts as SaaS in TierOf but
        // has no template here, so it also gets null.
        var host = HostOf((remoteUrl ?? string.Empty).Trim());

        if (host.EndsWith("github.com", StringComparison.OrdinalIgnoreCase))
        {
            return new CiTemplate(
                Service: "GitHub Actions",
                Path: GitHubWorkflowPath,
                Content: GitHubActionsTemplate,
                Instruction: "Commit it, then make the 'PelteRa governance' check required and forbid force-pushes in the branch protection.");
        }

        if (host.EndsWith("gitlab.com", StringComparison.OrdinalIgnoreCase))
        {
            return new CiTemplate(
                Service: "GitLab CI",
                Path: GitLabCiPath,
                Content: GitLabCiTemplate,
                Instruction: "Commit it, protect the governed branch without force-push, and turn on 'Pipelines must succeed' in the merge request settings.",
                IncludeFile: ".gitlab-ci.yml",
                IncludeContent: GitLabCiInclude,
                IncludeHint: "include:  - local: '/.gitlab/peltera-verify.yml'");
        }

        // Both Azure DevOps host forms share one template.
        if (host.EndsWith("dev.azure.com", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith("visualstudio.com", StringComparison.OrdinalIgnoreCase))
        {
            return new CiTemplate(
                Service: "Azure Pipelines",
                Path: AzurePipelinesPath,
                Content: AzurePipelinesTemplate,
                Instruction: "Commit it, create a pipeline from it, make that pipeline a blocking build validation on the governed branch, and deny 'Force push' there.");
        }

        return null;
    }

    /// <summary>
    /// Returns the host of an absolute URI, the part between '@' and the first ':' after it in the
    /// scp form, or the whole input when neither applies.
    /// </summary>
    private static string HostOf(string url)
    {
        // Uri.TryCreate can accept a Windows path as a file URI with an empty host; the host check
        // sends that case to the scp parsing instead.
        if (Uri.TryCreate(url, UriKind.Absolute, out var absolute) && !string.IsNullOrEmpty(absolute.Host))
        {
            return absolute.Host;
        }

        // scp-like form: user@host:path
        var at = url.IndexOf('@');
        var colon = url.IndexOf(':', at < 0 ? 0 : at);
        // colon 0 (a leading ':') is treated as no host.
        if (colon > 0)
        {
            return url.Substring(at + 1, colon - at - 1);
        }

        // No separator found: the whole string is used, so a bare "github.com" still matches a
        // SaaS suffix.
        return url;
    }
}
