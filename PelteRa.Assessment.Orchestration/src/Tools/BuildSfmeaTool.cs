using PelteRa.Assessment.Core.Fit;
using PelteRa.Assessment.Core.Fmea;

namespace PelteRa.Assessment.Orchestration.Tools;

/// <summary>
/// Build an <c>.sfmea</c> (FMEA detail + functions, analysis stopped at DFMEA) from the
/// classified <c>.sfit</c> and the LLM's safety/system-level description of each
/// component-function.
/// </summary>
/// <remarks>
/// The LLM supplies the genuinely technical, per-component judgement — the localEffect /
/// blockEffect / systemEffect narrative, severity/occurrence/detection, counter-measures and
/// safety-violation flag — one entry per COMPONENT. The agent NEVER hand-authors the
/// per-failure-mode rows, the failure-mode percentages, or the RPN: all of that is produced
/// deterministically in C#. This tool expands each component into one row per IEC&nbsp;62380
/// failure mode for its part family.
/// Mirrors the <see cref="BuildSfitTool"/> contract: build, save, return JSON.
/// </remarks>
public sealed class BuildSfmeaTool : IAssessmentTool
{
    public string Name => "build_fmea";

    public string Description =>
        "Build an FMEA (.sfmea). PREFERRED: provide one entry per COMPONENT — { \"functions\":[…], \"components\":[{ \"designator\":\"C1\", \"function\":\"…\", \"localEffect\":\"…\", \"blockEffect\":\"…\", \"systemEffect\":\"…\", \"severity\":7, \"occurrence\":3, \"detection\":4, \"counterMeasures\":\"…\", \"safetyViolation\":false }] }. Deterministic C# then expands each component into one row per IEC 62380 failure mode with the norm's percentage as ModeRatio, taking the family/TypeId from the classified .sfit. RPN (S×O×D), per-row FIT (seeded from the .sfit) and SinglePointFit are computed for you. Do NOT hand-author per-failure-mode rows or ModeRatios. (A legacy items[] shape with pre-split rows is still accepted.) Saves a SafeFMEA-loadable file; returns row + function counts.";

    public string ParametersSchema => """
        {
          "type": "object",
          "properties": {
            "fmea": {
              "type": "object",
              "description": "Preferred: { \"functions\":[{\"name\":\"…\"}], \"components\":[{ \"designator\":\"C1\", \"function\":\"…\", \"localEffect\":\"…\", \"blockEffect\":\"…\", \"systemEffect\":\"…\", \"severity\":7, \"occurrence\":3, \"detection\":4, \"counterMeasures\":\"…\", \"safetyViolation\":false }] } — C# expands the norm failure modes per component. (Legacy: \"items\":[ pre-split rows with failureMode + modeRatio ].)"
            },
            "filename": { "type": "string", "description": "Output .sfmea file name ONLY (a bare name — no folders/paths; it is always written into the assessment's output directory).", "default": "assessment.sfmea" }
          },
          "required": ["fmea"]
        }
        """;

    public Task<string> ExecuteAsync(string argumentsJson, ToolContext context, CancellationToken cancellationToken = default)
    {
        using var args = System.Text.Json.JsonDocument.Parse(argumentsJson);
        var root = args.RootElement;

        var fileName = root.TryGetProperty("filename", out var fn) && fn.ValueKind == System.Text.Json.JsonValueKind.String
            ? fn.GetString()
            : "assessment.sfmea";

        // Normalise the envelope here and hand the parsers a clean, unwrapped shape. Handing
        // them the WHOLE { "fmea": { ... } } argument object would leave them only the
        // wrapper to look at and produce an empty .sfmea.
        var fmeaRaw = ResolveFmeaRawText(root);

        // Both lookups scan every .sfit in the working directory, not only the one build_sfit
        // wrote last.
        var byComponentLookup = SiblingSfit.ComponentInfoByDesignator(context);
        var fitLookup = SiblingSfit.FitByDesignator(context);
        // Component entries take the family and TypeId from the .sfit by designator; a designator
        // not found there is given null info.
        var project = HasComponents(fmeaRaw)
            ? SfmeaJsonBridge.FromComponents(fmeaRaw, des =>
                byComponentLookup.TryGetValue(des, out var info) ? (ComponentInfo?)info : null)
            : SfmeaJsonBridge.FromJson(fmeaRaw);

        // Ensure every classified component in the sibling .sfit is covered by rows, then
        // seed per-row FIT from it.
        var seeded = SfmeaJsonBridge.EnsureComponentCoverage(project, byComponentLookup, fitLookup);
        var fitSeeded = 0;
        // With no readable .sfit there is nothing to seed, and fitSeeded stays 0.
        if (fitLookup.Count > 0)
        {
            fitSeeded = project.SeedFit(fitLookup);
        }

        // Checked after coverage, so an empty model reply still yields rows when a classified
        // .sfit exists.
        if (project.ItemCount() == 0)
        {
            return Task.FromResult(System.Text.Json.JsonSerializer.Serialize(new
            {
                file = fileName,
                rows = 0,
                error = "No FMEA rows were produced and there is no classified .sfit to expand. Call build_sfit FIRST to classify the BOM, then call build_fmea with a \"components\" array — one entry per component — each with designator (matching a .sfit designator), function, localEffect/blockEffect/systemEffect, numeric severity/occurrence/detection and counterMeasures. C# expands the IEC 62380 failure modes for you. Do NOT call build_fmea with empty components."
            }, ToolJson.Options));
        }

        var path = context.Resolve(fileName!);
        project.Save(path);

        return Task.FromResult(System.Text.Json.JsonSerializer.Serialize(new
        {
            file = fileName,
            rows = project.ItemCount(),
            functions = project.Data.FunctionModels.Count,
            fitSeeded,
            componentsSeeded = seeded
        }, ToolJson.Options));
    }

    /// <summary>
    /// Extracts the FMEA descriptor from whatever shape the model sent. Callers wrap it in an
    /// "fmea" key; "project", "data" and a bare descriptor are also tolerated.
    /// </summary>
    private static string ResolveFmeaRawText(System.Text.Json.JsonElement root)
    {
        // First matching object wins in this order; anything else is passed through as the bare
        // descriptor.
        foreach (var key in new[] { "fmea", "Fmea", "project", "Project", "data" })
        {
            if (root.TryGetProperty(key, out var child) && child.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                return child.GetRawText();
            }
        }

        return root.GetRawText();
    }

    /// <summary>
    /// True when the extracted descriptor carries a non-empty per-component array, so it should
    /// be routed through the component path instead of being re-parsed as pre-split rows.
    /// </summary>
    private static bool HasComponents(string fmeaJson)
    {
        // Any parse failure counts as no components, which routes the input to the legacy row
        // parser.
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(fmeaJson);
            // An empty array is treated as absent, so "components": [] also goes to the row
            // parser.
            foreach (var key in new[] { "components", "Components", "parts" })
            {
                if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                    && doc.RootElement.TryGetProperty(key, out var arr)
                    && arr.ValueKind == System.Text.Json.JsonValueKind.Array
                    && arr.GetArrayLength() > 0)
                {
                    return true;
                }
            }
        }
        catch
        {
            // Unparseable input falls through to the row parser.
        }

        return false;
    }
}

/// <summary>
/// Helpers a tool uses to locate sibling <c>.sfit</c> files in the working directory, for
/// FIT and component-info lookups keyed by designator (kept separate so the FMEA/FTA
/// bridges stay pure).
/// </summary>
internal static class SiblingSfit
{
    /// <summary>
    /// Per-designator FIT gathered from every <c>.sfit</c> in the working directory;
    /// a designator found in several files takes the value of the last one read.
    /// </summary>
    public static IReadOnlyDictionary<string, double> FitByDesignator(ToolContext context)
    {
        // Ordinal keys: "c1" and "C1" are different designators here.
        var map = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var file in SfitFiles(context))
        {
            try
            {
                // Every file is loaded in full on each lookup; the file order follows
                // Directory.GetFiles, so which duplicate wins is not fixed.
                foreach (var kv in SfitProject.Load(file).ComponentFitByDesignator())
                {
                    map[kv.Key] = kv.Value;
                }
            }
            catch
            {
                // A malformed sibling is skipped; FIT lookup is best-effort, not load-bearing.
            }
        }

        return map;
    }

    public static IReadOnlyDictionary<string, ComponentInfo> ComponentInfoByDesignator(ToolContext context)
    {
        var map = new Dictionary<string, ComponentInfo>(StringComparer.Ordinal);
        foreach (var file in SfitFiles(context))
        {
            try
            {
                foreach (var kv in SfitProject.Load(file).ComponentInfoByDesignator())
                {
                    map[kv.Key] = kv.Value;
                }
            }
            catch
            {
                // A malformed sibling is skipped; the lookup is best-effort, not load-bearing.
            }
        }

        return map;
    }

    private static string[] SfitFiles(ToolContext context)
    {
        try
        {
            // A missing or unreadable directory gives an empty list rather than an error.
            return Directory.GetFiles(context.WorkingDirectory, "*.sfit");
        }
        catch
        {
            return Array.Empty<string>();
        }
    }
}
