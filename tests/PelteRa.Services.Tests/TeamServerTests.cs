using ForgeApis;
using PelteRa.Services.Git;
using PelteRa.Services.Governance;

namespace PelteRa.Services.Tests;

/// <summary>
/// A team server as "Create server" makes it: a bare repository in a shared folder, wired as the first working copy's
/// remote and published to; a colleague's working copy cloned from it.
/// </summary>
public sealed class TeamServer : IDisposable
{
    public TeamServer()
    {
        Mine = new WorkingCopy();
        Mine.Commit("doc.txt", "v1", "First");
        Server = Remote.CreateBareRepository(Path.Combine(Mine.Root, "..", Path.GetFileName(Mine.Root) + ".git"));
        Remote.AddRemote(Mine.Root, "origin", Server);
        Published = Sync.Sync(Mine.Root);
        Theirs = new WorkingCopy(Remote.CloneRepository(Server, Mine.Root + "-theirs"), init: false);
    }

    public GitRemoteService Remote { get; } = new();
    public GitSyncService Sync { get; } = new();
    public WorkingCopy Mine { get; }
    public WorkingCopy Theirs { get; }
    public string Server { get; }
    public SyncResult Published { get; }

    public void Dispose()
    {
        Mine.Dispose();
        Theirs.Dispose();
        new WorkingCopy(Server, init: false).Dispose();
    }
}

public sealed class TeamServerTests
{
    /// <summary>The server gets the governance hook, the history is published, a clone holds it, and a
    /// change shared from the clone is got by the first working copy.</summary>
    [Fact]
    public void TeamServer_SharesFromOneCopyAndUpdatesTheOther()
    {
        using var team = new TeamServer();

        Assert.Equal(HookKit.PreReceiveScript, File.ReadAllText(Path.Combine(team.Server, "hooks", "pre-receive")));
        Assert.Equal(SyncOutcome.Pushed, team.Published.Outcome);
        Assert.Equal("v1", File.ReadAllText(team.Theirs.PathOf("doc.txt")));

        team.Theirs.Commit("doc.txt", "v2", "Second");
        Assert.Equal(SyncOutcome.Pushed, team.Sync.Sync(team.Theirs.Root).Outcome);
        Assert.Equal(SyncOutcome.Pulled, team.Sync.Sync(team.Mine.Root).Outcome);

        Assert.Equal("v2", File.ReadAllText(team.Mine.PathOf("doc.txt")));
        Assert.True(team.Sync.GetStatus(team.Mine.Root).IsUpToDate);
    }

    /// <summary>Both change one file; getting updates reports the conflict with its three versions and shares
    /// nothing; a merged text is then staged, committed and shared, or the merge is aborted back to mine.</summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Sync_ConflictOnOneFile_IsResolvedOrAborted(bool resolve)
    {
        using var team = new TeamServer();
        team.Theirs.Commit("doc.txt", "theirs", "Theirs");
        team.Sync.Sync(team.Theirs.Root);
        team.Mine.Commit("doc.txt", "mine", "Mine");

        var result = team.Sync.Sync(team.Mine.Root);

        Assert.Equal(SyncOutcome.Conflicts, result.Outcome);
        Assert.Equal(new[] { "doc.txt" }, result.ConflictedPaths);
        Assert.Equal(new ConflictVersions("v1", "mine", "theirs"), team.Sync.GetConflictVersions(team.Mine.Root, "doc.txt"));
        if (resolve)
        {
            team.Sync.StageResolved(team.Mine.Root, "doc.txt", "mine and theirs");
            team.Sync.CommitMerge(team.Mine.Root, "Merge updates from the server");
            Assert.Equal(SyncOutcome.Pushed, team.Sync.Sync(team.Mine.Root).Outcome);
            Assert.Equal(SyncOutcome.Pulled, team.Sync.Sync(team.Theirs.Root).Outcome);
            Assert.Equal("mine and theirs", File.ReadAllText(team.Theirs.PathOf("doc.txt")));
        }
        else
        {
            team.Sync.AbortMerge(team.Mine.Root);
            Assert.Empty(team.Sync.GetConflictedPaths(team.Mine.Root));
            Assert.Equal("mine", File.ReadAllText(team.Mine.PathOf("doc.txt")));
            Assert.Equal((1, 1), (team.Sync.GetStatus(team.Mine.Root).Ahead, team.Sync.GetStatus(team.Mine.Root).Behind));
        }
    }

    /// <summary>A working branch that tracks the server's branch under another name shares to that branch.</summary>
    [Fact]
    public void Sync_BranchTrackingAnotherName_SharesToItsUpstream()
    {
        using var team = new TeamServer();
        using (var repo = new LibGit2Sharp.Repository(team.Mine.Root))
        {
            var tracked = repo.Head.TrackedBranch;
            var work = repo.Branches.Add("work", repo.Head.Tip);
            repo.Branches.Update(work, b => b.TrackedBranch = tracked.CanonicalName);
            LibGit2Sharp.Commands.Checkout(repo, work);
        }
        team.Mine.Commit("doc.txt", "v2", "Second");

        Assert.Equal(SyncOutcome.Pushed, team.Sync.Sync(team.Mine.Root).Outcome);
        Assert.Equal(SyncOutcome.Pulled, team.Sync.Sync(team.Theirs.Root).Outcome);
        Assert.Equal("v2", File.ReadAllText(team.Theirs.PathOf("doc.txt")));
    }

    /// <summary>The tier and CI template each kind of remote gets.</summary>
    [Theory]
    [InlineData("https://github.com/acme/brakes.git", HookKit.ETier.SaaS, HookKit.GitHubWorkflowPath)]
    [InlineData("git@gitlab.com:acme/brakes.git", HookKit.ETier.SaaS, HookKit.GitLabCiPath)]
    [InlineData("https://dev.azure.com/acme/safety/_git/brakes", HookKit.ETier.SaaS, HookKit.AzurePipelinesPath)]
    [InlineData("/srv/team/brakes.git", HookKit.ETier.SharedFolder, null)]
    [InlineData("ssh://git@git.acme.example/brakes.git", HookKit.ETier.SelfHosted, null)]
    public void HookKit_GivesEachRemoteItsTierAndTemplate(string remote, HookKit.ETier tier, string? templatePath)
    {
        Assert.Equal(tier, HookKit.TierOf(remote));
        Assert.Equal(templatePath, HookKit.CiTemplateFor(remote)?.Path);
    }

    /// <summary>The branch-protection check reads each service's answer, in its own format, from its API.</summary>
    [Theory]
    [InlineData("https://github.com/acme/brakes.git")]
    [InlineData("https://gitlab.com/acme/brakes.git")]
    [InlineData("https://dev.azure.com/acme/safety/_git/brakes")]
    public async Task BranchProtection_ReadsEachServicesAnswer(string remote)
    {
        using var api = new ForgeApiStandIn();
        var main = new ForgeBranch("main")
        {
            RequiredChecks = { "PelteRa governance" },
            RequiredPipelines = { "/azure-pipelines-peltera-verify.yml" },
            Files = { [".gitlab-ci.yml"] = "include:\n  - local: '/.gitlab/peltera-verify.yml'\n" },
        };
        api.Add(new ForgeRepository("acme/brakes", main) { PipelineMustSucceed = true });
        api.Add(new ForgeRepository("acme/safety/brakes", main));
        var reader = new CompositeBranchProtection(new GitHubBranchProtection(api.BaseAddress),
                                                   new GitLabBranchProtection(api.BaseAddress + "/api/v4"),
                                                   new AzureDevOpsBranchProtection(api.BaseAddress));

        var check = await reader.ReadAsync(remote, "main", "token");

        Assert.True(check.IsEnforced, check.Detail);
    }
}
