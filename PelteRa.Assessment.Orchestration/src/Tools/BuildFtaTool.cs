using PelteRa.Assessment.Core.Fta;

namespace PelteRa.Assessment.Orchestration.Tools;

/// <summary>
/// Build an <c>.fta</c> (fault tree) from a top event and nested gates / basic events.
/// </summary>
/// <remarks>
/// The LLM owns the causal/logical decomposition (what combines, in which gate); the FIT
/// rates themselves are derived deterministically from the sibling <c>.sfit</c> so
/// a basic event may be referenced by <c>designator</c> instead of an explicit FIT/λ.
/// Mirrors <see cref="BuildSfitTool"/>: build, save, return JSON.
/// </remarks>
public sealed class BuildFtaTool : IAssessmentTool
{
    public string Name => "build_fta";

    public string Description =>
        "Build a fault tree (.fta) from a top event and gates. Provide { \"fta\": { \"missionTime\"?, \"topEvent\": { \"type\":\"or|and|basic|diagnosed\", \"name\":\"…\", \"children\":[…] } } }. Basic events take a \"fit\"/\"lambda\" or a \"designator\" (FIT seeded from the sibling .sfit). Gate rates (OR=Σ, AND=Π, diagnosed) are computed for you. Saves a SafeTree-loadable file; returns node + root counts.";

    public string ParametersSchema => """
        {
          "type": "object",
          "properties": {
            "fta": {
              "type": "object",
              "description": "{ \"missionTime\": 1000, \"topEvent\": { \"type\":\"or\", \"name\":\"Loss of function\", \"children\":[ { \"type\":\"basic\", \"name\":\"C1 short\", \"designator\":\"C1\" }, { \"type\":\"and\", \"name\":\"…\", \"children\":[ … ] } ] } }"
            },
            "filename": { "type": "string", "description": "Output .fta file name ONLY (a bare name — no folders/paths; it is always written into the assessment's output directory).", "default": "assessment.fta" }
          },
          "required": ["fta"]
        }
        """;

    public Task<string> ExecuteAsync(string argumentsJson, ToolContext context, CancellationToken cancellationToken = default)
    {
        using var args = System.Text.Json.JsonDocument.Parse(argumentsJson);
        var root = args.RootElement;

        // Treat a missing or non-string filename as the default.
        var fileName = root.TryGetProperty("filename", out var fn) && fn.ValueKind == System.Text.Json.JsonValueKind.String
            ? fn.GetString()
            : "assessment.fta";

        // Unwrap the "fta" envelope the caller wraps descriptors in, so the bridges see the
        // tree root (with its "topEvent") rather than the wrapper object. A bare tree is
        // still accepted.
        var ftaRaw = ResolveFtaRawText(root);

        // Basic events given only a designator with no match here get no FIT from the .sfit.
        var fitLookup = SiblingSfit.FitByDesignator(context); // upstream FIT for designator basic events
        var project = FtaJsonBridge.FromJson(ftaRaw, fitLookup);

        var path = context.Resolve(fileName!);
        // Only InvalidOperationException from Save becomes an error result; other failures still
        // propagate to the caller.
        try
        {
            project.Save(path);
        }
        catch (InvalidOperationException ex)
        {
            // Return a structured, instructive error instead of crashing the run — mirrors the
            // build_sfit path so the model fixes its fault-tree call and retries.
            return Task.FromResult(System.Text.Json.JsonSerializer.Serialize(new
            {
                file = fileName,
                rootCount = project.RootCount(),
                error = ex.Message + " Provide a single top event with nested gates/basic-events: "
                    + "{ \"fta\": { \"topEvent\": { \"type\":\"or\", \"name\":\"…\", \"children\":[ { \"type\":\"basic\", \"name\":\"…\", \"designator\":\"…\" } ] } } }. "
                    + "Do NOT call build_fta without a tree."
            }, ToolJson.Options));
        }

        return Task.FromResult(System.Text.Json.JsonSerializer.Serialize(new
        {
            file = fileName,
            rootCount = project.RootCount(),
            nodeCount = project.NodeCount(),
            totalFit = project.TopLambda() * 1e9
        }, ToolJson.Options));
    }

    /// <summary>
    /// Extracts the fault-tree descriptor from whatever shape the model sent. Callers wrap it
    /// in an "fta" key; "project", "tree", a "topEvent" wrapper, "data" or a bare descriptor
    /// are also tolerated.
    /// </summary>
    private static string ResolveFtaRawText(System.Text.Json.JsonElement root)
    {
        // A "topEvent" key unwraps to the event itself rather than a tree holding a topEvent; the
        // bridge receives that node as the descriptor.
        foreach (var key in new[] { "fta", "Fta", "project", "Project", "tree", "topEvent", "data" })
        {
            if (root.TryGetProperty(key, out var child) && child.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                return child.GetRawText();
            }
        }

        return root.GetRawText();
    }
}
