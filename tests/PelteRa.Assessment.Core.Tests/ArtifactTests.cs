/*
 * Round-trips a fault tree and an FMEA, each built from JSON by its bridge, through their project
 * files, and checks that the generic artifact decoder reads back the bridge's own JSON and the
 * expected item count. Each temp file is deleted before the assertions, so a failing assertion
 * does not leave it behind.
 */
using PelteRa.Assessment.Core.Fmea;
using PelteRa.Assessment.Core.Fta;

namespace PelteRa.Assessment.Core.Tests;

public class ArtifactTests
{
    /// <summary>
    /// The GUID in "N" format is 32 hex digits without hyphens, so each call gives its own file
    /// name.
    /// </summary>
    private static string TempFile(string extension) => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);

    [Fact]
    public void FaultTreeSurvivesFtaFileRoundTrip()
    {
        // FIT counts failures per 10^9 hours, so fit values 100, 2000 and 3000 give the rates
        // 1e-7, 2e-6 and 3e-6 in the expected top rate.
        var project = FtaJsonBridge.FromJson("""
            { "missionTime": 500, "trees": [ { "type": "or", "name": "Loss of output", "children": [
                { "type": "basic", "name": "R1 open", "fit": 100 },
                { "type": "and", "name": "Both supplies", "children": [
                    { "type": "basic", "name": "PSU A", "fit": 2000 }, { "type": "basic", "name": "PSU B", "fit": 3000 } ] } ] } ] }
            """);
        var path = TempFile(".fta");
        project.Save(path);

        var decoded = AssessmentArtifactJson.Decode(path);
        File.Delete(path);

        // Five equals the nodes of the tree: the OR, the AND and three basic events.
        Assert.Equal(5, decoded.Count);
        Assert.Equal(FtaJsonBridge.ToJson(project), decoded.Json);
        // OR sums, AND multiplies the rates per hour: 1e-7 + 2e-6 * 3e-6.
        Assert.Equal(1e-7 + 2e-6 * 3e-6, project.TopLambda(), 15);
    }

    [Fact]
    public void FmeaSurvivesSfmeaFileRoundTrip()
    {
        var project = SfmeaJsonBridge.FromJson("""
            { "functions": [ { "name": "Regulate", "description": "5 V rail" } ],
              "items": [ { "function": "Regulate", "name": "U1", "componentDesignator": "U1", "failureMode": "Output high",
                           "severity": 8, "occurrence": 3, "detection": 4, "modeRatio": 0.4, "itemFit": 12.5, "safetyViolation": true } ] }
            """);
        var path = TempFile(".sfmea");
        project.Save(path);

        var decoded = AssessmentArtifactJson.Decode(path);
        File.Delete(path);

        Assert.Equal(1, decoded.Count);
        Assert.Equal(SfmeaJsonBridge.ToJson(project), decoded.Json);
        Assert.Contains("\"failureMode\": \"Output high\"", decoded.Json);
    }
}
