/*
 * Tests the orchestration's router and three of its tools. The tool tests share a fresh temp
 * folder through a ToolContext, where a build saves an artefact that a later read finds by file
 * name.
 */
using PelteRa.Assessment.Orchestration.Tools;

namespace PelteRa.Assessment.Orchestration.Tests;

public class RoutingAndToolTests
{
    [Theory]
    [InlineData("railway", null, false, false, "40_rams_railway,52_railway_cybersecurity", "11_requirement_flow")]
    [InlineData(null, "Concept", false, false, "11_requirement_flow", "51_cyber_risk_compliance")]
    [InlineData(null, null, true, false, "51_cyber_risk_compliance", "11_requirement_flow")]
    [InlineData(null, null, true, true, "50_tara_automotive,11_requirement_flow", "51_cyber_risk_compliance")]
    public void RouterLoadsTheModulesTheRequestImplies(string? domain, string? phase, bool checklist, bool tara,
        string included, string excluded)
    {
        IReadOnlyList<string> modules = AssessmentRouter.Route(
            new AssessmentIntake(Tara: tara, Domain: domain, Phase: phase, AnyCyberChecklist: checklist));

        // The router must already return names in ordinal order, so any reordering fails here;
        // ordinal order also puts "00_suite" first.
        Assert.Equal(modules.OrderBy(m => m, StringComparer.Ordinal), modules);
        Assert.Equal("00_suite", modules[0]);
        // included lists required names separated by commas; excluded is a single name.
        Assert.All(included.Split(','), m => Assert.Contains(m, modules));
        Assert.DoesNotContain(excluded, modules);
    }

    [Fact]
    public async Task ToolOutputCannotLeaveTheWorkingDirectory()
    {
        // Each test uses its own temp folder so that artefacts from different tests do not mix.
        string root = Directory.CreateTempSubdirectory("pelte-orch-").FullName;
        string folder = Path.Combine(root, "run");
        var context = new ToolContext(folder);

        // The filename tries to climb out of folder; the assertions below pass only if the file is
        // saved inside folder under its last name.
        await new BuildFtaTool().ExecuteAsync("""
            {"fta":{"topEvent":{"type":"basic","name":"R1 open","fit":10}},"filename":"../../escape.fta"}
            """, context);

        Assert.True(File.Exists(Path.Combine(folder, "escape.fta")));
        Assert.False(File.Exists(Path.Combine(root, "escape.fta")));
    }

    [Fact]
    public async Task BuildSfitWithNoComponentsSavesNothingAndSaysWhy()
    {
        var context = new ToolContext(Directory.CreateTempSubdirectory("pelte-orch-").FullName);

        // An empty Components object leaves nothing to classify, so the tool returns an
        // explanation and writes no project.sfit.
        string result = await new BuildSfitTool().ExecuteAsync("""{"project":{"IEC62380":{"Components":{}}}}""", context);

        Assert.Contains("No components were classified", result);
        Assert.False(File.Exists(context.Resolve("project.sfit")));
    }

    [Fact]
    public async Task ReadArtifactReturnsTheEditableJsonOfABuiltTree()
    {
        var context = new ToolContext(Directory.CreateTempSubdirectory("pelte-orch-").FullName);
        await new BuildFtaTool().ExecuteAsync("""
            {"fta":{"topEvent":{"type":"or","name":"Loss","children":[{"type":"basic","name":"R1 open","fit":10},{"type":"basic","name":"C1 short","fit":5}]}}}
            """, context);

        // The build gave no filename, and this read finds it as assessment.fta; the second read
        // asks for a file never built.
        string result = await new ReadArtifactTool().ExecuteAsync("""{"filename":"assessment.fta"}""", context);
        string missing = await new ReadArtifactTool().ExecuteAsync("""{"filename":"none.sfmea"}""", context);

        // Three is the OR gate plus its two basic events.
        Assert.Contains("\"rowOrComponentCount\":3", result);
        Assert.Contains("C1 short", result);
        Assert.Contains("No artefact named", missing);
    }
}
