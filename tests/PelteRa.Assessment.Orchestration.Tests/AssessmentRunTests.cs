using PelteRa.Assessment.Core;
using PelteRa.Assessment.Core.Fit;
using PelteRa.Assessment.Core.Fta;
using PelteRa.Assessment.Orchestration.Providers;

namespace PelteRa.Assessment.Orchestration.Tests;

public class AssessmentRunTests
{
    private const string Bom = """
        | Designator | Value | Footprint | Qty | MPN | Manufacturer | Description |
        |---|---|---|---|---|---|---|
        | R1 | 10k | 0805 | 1 | RC0805 | Yageo | thick film resistor |
        | C1 | 100n | 0603 | 1 | GRM188 | Murata | ceramic X7R capacitor |
        | U1 | LM317 | SOT-223 | 1 | LM317 | TI | linear regulator |
        """;

    private static string NewFolder() => Directory.CreateTempSubdirectory("pelte-orch-").FullName;

    /// <summary>Collects events synchronously (Progress&lt;T&gt; would post them to the thread pool).</summary>
    private sealed class Events : IProgress<ProgressEvent>
    {
        public List<ProgressEvent> All { get; } = new();
        public void Report(ProgressEvent value) { lock (All) All.Add(value); }
    }

    [Fact]
    public async Task OfflineAssessmentLeavesArtefactsTheCodecsReadBack()
    {
        string folder = NewFolder();
        File.WriteAllText(Path.Combine(folder, "bom.md"), Bom);
        var events = new Events();
        var orchestrator = new AssessmentOrchestrator(ProviderFactory.Create(ProviderKind.Mock, ""));

        AssessmentRun run = await orchestrator.RunAsync(new AssessmentIntake(Fit: true, Fmea: true, Fta: true),
            "Assess the reliability of this board.", new[] { File.ReadAllText(Path.Combine(folder, "bom.md")) },
            new[] { "R1", "C1", "U1" }, 8000, folder, progress: events);

        Assert.Contains("30_reliability_fit", run.ActivatedSkills);
        Assert.Equal(3, SfitProject.Load(Path.Combine(folder, "assessment.sfit")).ComponentCount());
        Assert.True(AssessmentArtifactJson.Decode(Path.Combine(folder, "assessment.sfmea")).Count > 0);
        Assert.Equal(4, AssessmentArtifactJson.Decode(Path.Combine(folder, "assessment.fta")).Count);
        // The fault tree's basic events take their FIT from the sibling .sfit by designator.
        SfitProject sfit = SfitProject.Load(Path.Combine(folder, "assessment.sfit"));
        sfit.RecomputeFit();
        Assert.Equal(sfit.TotalFit(), FtaProject.Load(Path.Combine(folder, "assessment.fta")).TopLambda() * 1e9, 6);
        string[] toolsRun = events.All.Where(e => e.Phase == AssessmentPhase.Tool && e.Level == ProgressLevel.Success)
            .Select(e => e.Message).ToArray();
        Assert.Equal(new[] { "build_sfit", "validate_roundtrip", "total_fit", "build_fmea", "build_fta" }, toolsRun);
        Assert.Equal("Assessment complete.", events.All[^1].Message);
    }

    [Fact]
    public async Task LongBomIsIngestedInPartsWithoutLosingOrRepeatingRows()
    {
        string folder = NewFolder();
        var rows = Enumerable.Range(1, 150).Select(i => $"| R{i} | 10k | 0805 | 1 | RC0805 | Yageo | thick film resistor |");
        string bom = string.Join("\n", Bom.Split('\n').Take(2).Concat(rows));
        var events = new Events();
        var orchestrator = new AssessmentOrchestrator(new MockLLMProvider());

        AssessmentRun run = await orchestrator.RunAsync(new AssessmentIntake(Fit: true), "Assess the reliability.",
            new[] { bom }, rows.Select((_, i) => $"R{i + 1}").ToArray(), 0, folder, progress: events);

        Assert.Contains(events.All, e => e.Message == "Ingesting input part 2/2…");
        Assert.Equal(150, SfitProject.Load(Path.Combine(folder, "assessment.sfit")).ComponentCount());
        Assert.StartsWith("Offline mock assessment complete", run.FinalAnswer);
    }

    [Fact]
    public async Task SessionUsageSumsEveryTurnAndPricesTheRun()
    {
        var session = new ToolCallingSession(new MockLLMProvider(), Tools.ToolCatalog.Default(), new Tools.ToolContext(NewFolder()));

        await session.RunAsync("Assess.\n" + Bom);

        // Five turns (build_sfit, validate+total, build_fmea, build_fta, answer) of 1200 in / 220 out.
        Assert.Equal(new LlmUsage(6000, 1100), session.LastRunUsage);
        ModelPricing.Price price = ModelPricing.Lookup("anthropic", "claude-opus-4-8-20270101")!.Value;
        Assert.Equal(0.0575m, (6000 * price.Input + 1100 * price.Output) / 1_000_000m);
    }
}
