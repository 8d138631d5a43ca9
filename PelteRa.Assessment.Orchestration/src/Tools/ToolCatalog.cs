/*
 * Each call to Default builds a new ToolRegistry holding nine tools, chaining Add on the value it
 * returns; the first four follow the SFIT, SFMEA, FTA and total-FIT order named in the summary.
 */
namespace PelteRa.Assessment.Orchestration.Tools;

public static class ToolCatalog
{
    /// <summary>The default pipeline tool registry: SFIT -> SFMEA -> FTA -> total FIT.</summary>
    public static ToolRegistry Default() =>
        new ToolRegistry()
            .Add(new BuildSfitTool())
            .Add(new BuildSfmeaTool())
            .Add(new BuildFtaTool())
            .Add(new TotalFitTool())
            .Add(new ValidateRoundTripTool())
            .Add(new ResolveConflictTool())
            .Add(new RecordInconsistencyTool())
            .Add(new ReadArtifactTool())
            .Add(new ReportProgressTool());
}
