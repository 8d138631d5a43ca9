using System.Runtime.CompilerServices;
using PelteRa.Assessment.Orchestration.Tools;
using PelteRa.Intelligence.Core.Model;
using PelteRa.Intelligence.Core.Storage;
using PelteRa.ViewModels.Services.Documents;
using PelteRa.ViewModels.Services.Errors;
using PelteRa.ViewModels.Services.Intelligence;
using Utilities.DotNet.Services;

namespace PelteRa.ViewModels.Tests;

/// <summary>
/// The application-data folder (intelligence store, settings) is a scratch folder for the tests' process, set before
/// any test touches it.
/// </summary>
internal static class ScratchAppData
{
    [ModuleInitializer]
    internal static void Redirect()
    {
        string folder = Directory.CreateTempSubdirectory("peltera-appdata-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(folder, true);
    }
}

public sealed class MaintenanceAndIntelligenceTests
{
    // The agent's file write is only staged; the user's approval writes it (backing up the original); a
    // proposal the user overtook by editing the file is aborted; an excluded file is refused.
    [Fact]
    public async Task AgentWriteWaitsForApprovalAndNeverOverwritesAUserEdit()
    {
        using var scratch = new ScratchProject();
        string notes = Path.Combine(scratch.Folder, "notes.md");
        File.WriteAllText(notes, "old");
        File.WriteAllText(Path.Combine(scratch.Folder, ".ssexclude"), "secret.md\n");
        var maintenance = new ProjectMaintenance(scratch.Project, ServiceProvider.GetGlobalService<IErrorCollector>());
        ToolRegistry tools = maintenance.BuildRegistry();
        Assert.True(tools.TryGet("write_project_file", out IAssessmentTool? write));
        var context = new ToolContext(Path.Combine(scratch.Folder, "work"));

        await write.ExecuteAsync("""{"path":"notes.md","content":"new"}""", context);
        Assert.Equal("old", File.ReadAllText(notes));
        Assert.Equal("Wrote notes.md.", maintenance.Pending.Single().ApplyFn());
        Assert.Equal("new", File.ReadAllText(notes));
        Assert.Equal("old", File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(scratch.Folder, ".ai-backups")))));

        await write.ExecuteAsync("""{"path":"notes.md","content":"agent"}""", context);
        File.WriteAllText(notes, "user");
        File.SetLastWriteTimeUtc(notes, DateTime.UtcNow.AddMinutes(1));
        Assert.StartsWith("Aborted", maintenance.Pending[1].ApplyFn());
        Assert.Equal("user", File.ReadAllText(notes));

        Assert.Contains("excluded", await write.ExecuteAsync("""{"path":"secret.md","content":"x"}""", context));
        Assert.Equal(2, maintenance.Pending.Count);
    }

    // A document the project excluded stays closed to the agent when it names it by its bare name, as the
    // strDoc tools allow.
    [Fact]
    public async Task ExcludedDocumentNamedByItsBareNameIsRefused()
    {
        using var scratch = new ScratchProject();
        scratch.NewDocument("Secret", ("R-1", "x")).Save();
        File.WriteAllText(Path.Combine(scratch.Folder, ".ssexclude"), "Secret.strdoc\n");
        ToolRegistry tools = new ProjectMaintenance(scratch.Project, ServiceProvider.GetGlobalService<IErrorCollector>()).BuildRegistry();
        Assert.True(tools.TryGet("read_strdoc_xml", out IAssessmentTool? read));

        string result = await read.ExecuteAsync("""{"path":"Secret"}""", new ToolContext(Path.Combine(scratch.Folder, "work")));
        Assert.Contains("excluded", result);
        Assert.DoesNotContain("StructuredDocument", result);
    }

    // The project's SBOM components are matched against the intelligence store; the affected version gives a
    // row with its vulnerability, the fixed one none.
    [Fact]
    public void ProjectScanListsTheAffectedComponent()
    {
        using var scratch = new ScratchProject();
        IntelligencePaths paths = IntelligencePaths.Default();
        paths.EnsureCreated();
        using (CanonicalStore store = CanonicalStore.Open(paths.CanonicalDbPath))
        {
            var finding = new CanonicalFinding { FindingId = "F-1", PrimaryIdentifier = "CVE-2024-0001", Kev = true };
            finding.AffectedRanges.Add(new AffectedRange("purl", "pkg:npm/lodash", Introduced: "4.0.0", Fixed: "4.17.21", Scheme: "semver"));
            store.UpsertFinding(finding);
        }
        File.WriteAllText(Path.Combine(scratch.Folder, "app.cdx.json"), """
            { "bomFormat": "CycloneDX", "specVersion": "1.5", "components": [
              { "bom-ref": "web", "name": "lodash", "purl": "pkg:npm/lodash@4.17.20" },
              { "bom-ref": "api", "name": "lodash", "purl": "pkg:npm/lodash@4.17.21" } ] }
            """);

        VulnerabilityScan scan = ServiceProvider.GetGlobalService<IIntelligenceService>().ScanRows(scratch.Project)!;

        Assert.Equal(2, scan.ComponentCount);
        VulnerabilityRow row = Assert.Single(scan.Rows);
        Assert.Equal(("web", "CVE-2024-0001", true), (row.Component, row.VulnId, row.Kev));
    }
}
