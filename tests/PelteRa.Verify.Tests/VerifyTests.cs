using System.Diagnostics;
using System.Text.Json;
using LibGit2Sharp;
using PelteRa.Assessment.Core.Versioning;
using PelteRa.Services.Git;
using PelteRa.Services.Governance;

namespace PelteRa.Verify.Tests;

public class VerifyTests
{
    [Fact]
    public void WorkingTree_CleanExitsZero_TamperedFileExitsOne()
    {
        using var project = new GovernedProject();
        var clean = GovernedProject.Run([project.Root]);
        Assert.True(clean.Exit == 0, clean.Output);

        File.AppendAllText(project.DocumentPath, "edited outside PelteRa");
        var tampered = GovernedProject.Run([project.Root]);
        Assert.True(tampered.Exit == 1, tampered.Output);
        Assert.Contains("P/doc.strdoc: modified", tampered.Output);
    }

    [Theory]
    [InlineData("--bogus")]
    [InlineData("--ref")]
    [InlineData("/no/such/project")]
    public void BadArguments_ExitTwo(string argument)
    {
        var (exit, output) = GovernedProject.Run([argument]);
        Assert.Equal(Program.EXIT_ERROR, exit);
        Assert.StartsWith("error: ", output);
    }

    /// <summary>A commit is verified out of a bare repository: the sealed state passes, a later commit of an edited document does not.</summary>
    [Fact]
    public void GitRef_OnBareRepository_JudgesEachCommitsOwnState()
    {
        using var project = new GovernedProject();
        string sealedSha;
        using (var repo = new Repository(project.Root))
            sealedSha = repo.Head.Tip.Sha;
        File.AppendAllText(project.DocumentPath, "edited");
        var editedSha = project.Commit("Edit the hazard log", project.Owner).Sha;
        var bare = Repository.Clone(project.Root, Path.Combine(project.Root, ".git", "team.git"), new CloneOptions { IsBare = true });

        var atSeal = GovernedProject.Run(["--git", bare, "--ref", sealedSha, "--json"]);
        Assert.True(atSeal.Exit == 0, atSeal.Output);
        Assert.True(JsonDocument.Parse(atSeal.Output).RootElement.GetProperty("Ok").GetBoolean());

        var atEdit = GovernedProject.Run(["--git", bare, "--ref", editedSha]);
        Assert.True(atEdit.Exit == 1, atEdit.Output);
        Assert.Contains("P/doc.strdoc: modified", atEdit.Output);
    }

    /// <summary>pre-receive: a fast-forward of verified commits is accepted; rewriting or deleting the branch is refused outright.</summary>
    [Theory]
    [InlineData("tip", "next", 0, "peltera-verify: accepted")]
    [InlineData("next", "side", 1, "non-fast-forward update")]
    [InlineData("tip", "zero", 1, "deleting a governed branch is not allowed")]
    public void Hook_RefusesRewritingGovernedHistory(string from, string to, int exit, string expected)
    {
        using var project = new GovernedProject();
        var shas = new Dictionary<string, string> { ["zero"] = new string('0', 40) };
        using (var repo = new Repository(project.Root))
        {
            shas["tip"] = repo.Head.Tip.Sha;
            var side = repo.CreateBranch("side");
            File.WriteAllText(Path.Combine(project.Root, "notes.txt"), "minutes");
            shas["next"] = project.Commit("Minutes", project.Owner).Sha;
            Commands.Checkout(repo, side);
            File.WriteAllText(Path.Combine(project.Root, "other.txt"), "rewritten");
            shas["side"] = project.Commit("Rewrite", project.Owner).Sha;
        }

        var result = GovernedProject.Run(["--hook", "--git", project.Root], $"{shas[from]} {shas[to]} refs/heads/master\n");
        Assert.True(result.Exit == exit, result.Output);
        Assert.Contains(expected, result.Output);
    }

    /// <summary>git pushes the project to a team server made by "Create server"; its hook runs and verifies the pushed commits.</summary>
    [Fact]
    public void Hook_OnTeamServer_AcceptsAGitPush()
    {
        using var project = new GovernedProject();
        var server = new GitRemoteService().CreateBareRepository(Path.Combine(project.Root, ".git", "team.git"));
        var git = new ProcessStartInfo("git", ["push", server, "HEAD:refs/heads/master"]) { WorkingDirectory = project.Root, RedirectStandardError = true };
        git.Environment["PELTERA_VERIFY"] = Path.Combine(AppContext.BaseDirectory, "peltera-verify");
        using var push = Process.Start(git)!;
        var output = push.StandardError.ReadToEnd();
        push.WaitForExit();
        Assert.True(push.ExitCode == 0, output);
        Assert.Contains("peltera-verify: accepted", output);
    }

    /// <summary>Under a policy requiring signed commits, HEAD must be signed by a key the project enrolled and had not revoked.</summary>
    [Theory]
    [InlineData("unsigned", "UNSIGNED")]
    [InlineData("stranger", "which is not enrolled in this project")]
    [InlineData("revoked", "after it was revoked")]
    public void Commits_NotSignedByAValidEnrolledKey_AreFindings(string signer, string expected)
    {
        using var project = new GovernedProject();
        if (signer == "revoked")
            new ProjectTrustService().Revoke(project.Root, project.Owner.KeyId, "laptop lost", project.Owner);
        File.WriteAllText(Path.Combine(project.Root, "notes.txt"), "minutes");
        project.Commit("Minutes", signer switch { "unsigned" => null, "stranger" => new KeyUser("Stranger"), _ => project.Owner });

        var (exit, output) = GovernedProject.Run([project.Root]);
        Assert.True(exit == 1, output);
        Assert.Contains(expected, output);
    }

    /// <summary>A trust root handed on with the outgoing root's signature continues the chain; a hand-over nobody signed is a finding.</summary>
    [Fact]
    public void TrustRoot_SignedHandOverStands_ForgedHandOverIsAFinding()
    {
        using var project = new GovernedProject();
        var trust = new ProjectTrustService();
        var bob = new KeyUser("Bob");
        trust.EnsureEnrolled(project.Root, bob);
        var handedOn = trust.TransferRoot(project.Root, project.Owner, bob.KeyId, "Olivia leaves the project");
        project.Commit("Hand the trust root to Bob", project.Owner);

        var signed = GovernedProject.Run([project.Root]);
        Assert.True(signed.Exit == 0, signed.Output);
        Assert.Contains("Trust root chain: Olivia → Bob", signed.Output);

        var forged = new TrustRoot("0123456789abcdef0123456789abcdef", "mallory", "Mallory", DateTimeOffset.UtcNow, Signature: "bm90IGEgc2lnbmF0dXJl", Previous: handedOn);
        File.WriteAllText(Path.Combine(ProjectTrustService.TrustDir(project.Root), "root.json"), TrustStore.ToJson(forged));
        var result = GovernedProject.Run([project.Root]);
        Assert.True(result.Exit == 1, result.Output);
        Assert.Contains("TRUST: The hand-over of the trust root to Mallory", result.Output);
    }
}
