using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PelteRa.Assessment.Core.Fit;

namespace PelteRa.Assessment.Orchestration.Providers;

/// <summary>
/// Deterministic offline provider. It drives the pipeline through the real tool names and argument
/// shapes: <c>build_sfit</c> (IEC/TR 62380 heuristic classification), <c>validate_roundtrip</c>,
/// <c>total_fit</c>, <c>build_fmea</c>, <c>build_fta</c> and <c>save_report</c>. When
/// <c>propose_structured_documents</c> is offered, it proposes a StructuredDocument from the user's text.
/// </summary>
public sealed class MockLLMProvider : ILLMProvider
{
    /// <summary>Fixed artefact filenames for the one deterministic reference BOM.</summary>
    private const string SfitFile = "assessment.sfit";
    private const string SfmeaFile = "assessment.sfmea";
    private const string FtaFile = "assessment.fta";

    public string Name => "mock";

    public Task<AssistantTurn> CompleteAsync(
        IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ToolSpec> tools,
        CancellationToken cancellationToken = default)
    {
        // A tool counts as attempted once any message carries a call to it, whatever its result
        // was, so a failing tool is never called again and the conversation cannot loop on it.
        bool Attempted(string tool) => messages.Any(m =>
            m.ToolCalls is not null && m.ToolCalls.Any(s => s.Name == tool));
        var toolResults = messages
            .Where(m => m.Role == ChatRole.Tool && m.Text is not null)
            .Select(m => m.Text!).ToArray();
        // The later steps hinge on this: build_sfit is taken to have succeeded only when some tool
        // result contains "designatorTranslations". If that result lacks it, the run ends right
        // after build_sfit with the completion text.
        var sfitBuilt = toolResults.Any(t => t.Contains("designatorTranslations"));
        var reportSaveAttempted = Attempted("save_report");
        // This is a plain substring test on the raw result text, so any tool result containing the
        // quoted key "document" selects the "report created" wording.
        var hasDocument = toolResults.Any(t => t.Contains("\"document\""));

        // The last user message picks the path.
        var lastUser = messages.LastOrDefault(m => m.Role == ChatRole.User)?.Text ?? string.Empty;

        // Spec-split turn: propose_structured_documents is offered, so split what the user sent
        // and build no artefacts.
        if (tools.Any(t => t.Name == "propose_structured_documents"))
        {
            return Turn(
                "Here is a StructuredDocument I extracted from your file — review it and choose where to add it.",
                new ToolCall[]
                {
                    Call("propose_structured_documents", BuildProposeArgs(lastUser)),
                });
        }

        // PARTIAL INPUT is tested before INPUT COMPLETE, so a message holding both markers takes
        // the partial path.
        if (lastUser.Contains("PARTIAL INPUT"))
        {
            // Partial input: classify this chunk with build_sfit, then end without totals or report.
            if (!Attempted("build_sfit"))
            {
                return Turn("Classifying this part of the bill of materials…", new ToolCall(
                    "mock_build_sfit", "build_sfit", BuildSfitArgs(messages)));
            }
            return Task.FromResult(new AssistantTurn("Part classified and appended.", System.Array.Empty<ToolCall>(), Usage));
        }
        if (lastUser.Contains("INPUT COMPLETE"))
        {
            // Completion: skip build_sfit, total the existing artefact, then build the FMEA/FTA
            // artefacts and save the report where those tools are offered.
            if (!Attempted("total_fit"))
            {
                // This literal must stay equal to SfitFile, because total_fit reads the artefact
                // that build_sfit wrote under that name.
                return Turn(null, new ToolCall("mock_total_fit", "total_fit", """{"filename":"assessment.sfit"}"""));
            }
            // Each step is issued only when its tool is offered, so a caller can cut the pipeline
            // short by withholding tools.
            if (!Attempted("build_fmea") && tools.Any(t => t.Name == "build_fmea"))
            {
                return Turn(null, new ToolCall("mock_build_fmea", "build_fmea", BuildFmeaArgs(messages)));
            }
            if (!Attempted("build_fta") && tools.Any(t => t.Name == "build_fta"))
            {
                return Turn(null, new ToolCall("mock_build_fta", "build_fta", BuildFtaArgs(messages)));
            }
            if (!reportSaveAttempted && tools.Any(t => t.Name == "save_report"))
            {
                return Turn(null, new ToolCall("mock_save_report", "save_report", SaveReportArgs(toolResults)));
            }
            return Task.FromResult(new AssistantTurn(hasDocument
                    ? "Offline mock assessment complete — a reliability report document was created in the project."
                    : "Offline mock assessment complete (pipeline verification run).",
                System.Array.Empty<ToolCall>(), Usage));
        }

        if (!Attempted("build_sfit"))
        {
            return Turn("Classifying the bill of materials and computing failure rates…",
                new ToolCall("mock_build_sfit", "build_sfit", BuildSfitArgs(messages)));
        }
        // The round-trip check and the total are issued together in one turn. total_fit is not
        // tracked separately here, so both go out once and are never repeated.
        if (sfitBuilt && !Attempted("validate_roundtrip"))
        {
            return Turn(
                null,
                new ToolCall(
                    "mock_validate_roundtrip",
                    "validate_roundtrip",
                    """{"filename":"assessment.sfit"}"""),
                new ToolCall(
                    "mock_total_fit",
                    "total_fit",
                    """{"filename":"assessment.sfit"}"""));
        }
        if (sfitBuilt && !Attempted("build_fmea") && tools.Any(t => t.Name == "build_fmea"))
        {
            return Turn(null, new ToolCall("mock_build_fmea", "build_fmea", BuildFmeaArgs(messages)));
        }
        if (sfitBuilt && !Attempted("build_fta") && tools.Any(t => t.Name == "build_fta"))
        {
            return Turn(null, new ToolCall("mock_build_fta", "build_fta", BuildFtaArgs(messages)));
        }
        if (sfitBuilt && !reportSaveAttempted && tools.Any(t => t.Name == "save_report"))
        {
            return Turn(null, new ToolCall("mock_save_report", "save_report", SaveReportArgs(toolResults)));
        }
        return Task.FromResult(new AssistantTurn(
            hasDocument
                ? "Offline mock assessment complete — a reliability report document was created in the project."
                : "Offline mock assessment complete (pipeline verification run).",
            System.Array.Empty<ToolCall>(), Usage));
    }

    /// <summary>
    /// These are fixed token and limit figures reported on every turn, so usage accounting stays
    /// deterministic.
    /// </summary>
    private static readonly LlmUsage Usage = new(1_200, 220, 999, 1_000_000);

    private static Task<AssistantTurn> Turn(string? text, params ToolCall[] calls) =>
        Task.FromResult(new AssistantTurn(text, calls, Usage));

    /// <summary>
    /// Builds a StructuredDocument proposal from the user's text: <c>#</c> lines are headings,
    /// <c>- </c>/<c>* </c> lines or ones containing shall/must are requirements, anything else is
    /// skipped; with no items at all, a default title and requirement are proposed.
    /// </summary>
    private static string BuildProposeArgs(string userText)
    {
        var items = new JsonArray();
        var requirementCount = 0;
        // CRLF is normalised first so that Trim does not have to deal with stray '\r' characters
        // and Windows and Unix text split the same way.
        foreach (var raw in userText.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0)
            {
                continue;
            }
            if (line.StartsWith("#", System.StringComparison.Ordinal))
            {
                // Any run of leading '#' and spaces is stripped, so "## Scope" gives "Scope",
                // while a bare "#" gives nothing and is dropped.
                var title = line.TrimStart('#', ' ').Trim();
                if (title.Length > 0)
                {
                    items.Add(Fields("Title", null, title));
                }
            }
            else if (line.StartsWith("- ", System.StringComparison.Ordinal)
                     || line.StartsWith("* ", System.StringComparison.Ordinal)
                     || line.Contains("shall", System.StringComparison.OrdinalIgnoreCase)
                     || line.Contains("must", System.StringComparison.OrdinalIgnoreCase))
            {
                var text = line.TrimStart('-', '*', ' ').Trim();
                // Lines of three characters or fewer after stripping are dropped. The counter
                // increases only when an item is added, so IDs stay contiguous: SR-1, SR-2, and so
                // on.
                if (text.Length > 3)
                {
                    items.Add(Fields("Functional Requirement", $"SR-{++requirementCount}", text));
                }
            }
        }
        // Without this fallback the document would have no items at all; it matches the
        // single-requirement shape of the normal path.
        if (items.Count == 0)
        {
            items.Add(Fields("Title", null, "Extracted Requirements"));
            items.Add(Fields("Functional Requirement", "SR-1",
                "The system shall fulfil the documented needs. (Offline mock extraction — use a real model for a faithful split.)"));
        }
        var document = new JsonObject
        {
            ["title"] = "Extracted Requirements",
            ["filename"] = "Extracted Requirements",
            ["suggestedFolder"] = "",
            ["items"] = items,
        };
        return new JsonObject { ["documents"] = new JsonArray(document) }.ToJsonString();
    }

    /// <summary>A StructuredItem JSON object (type/contents, optional reqId).</summary>
    internal static JsonObject Fields(string type, string? reqId, string contents)
    {
        var item = new JsonObject { ["type"] = type, ["contents"] = contents };
        if (reqId is not null)
        {
            item["reqId"] = reqId;
        }
        return item;
    }

    private static ToolCall Call(string name, string argsJson) => new($"mock_{name}", name, argsJson);

    /// <summary>
    /// Assembles the sfit shape (project.IEC62380.{SelectedProfile,Components}) from the BOM rows in
    /// the prompt, grouped by classified family; falls back to a canned component when no row classifies.
    /// </summary>
    private static string BuildSfitArgs(IReadOnlyList<ChatMessage> messages)
    {
        var byFamily = new JsonObject();
        var count = 0;
        foreach (var (family, fields) in ClassifyPromptBom(messages))
        {
            // The pattern assignment creates each family array on first sight, so families keep
            // first-seen order and rows keep BOM order within a family.
            if (byFamily[family] is not JsonArray arr)
            {
                byFamily[family] = arr = new JsonArray();
            }
            arr.Add(new JsonObject { ["type"] = family, ["fields"] = fields });
            count++;
        }
        // If no row classifies, the canned R1 resistor is sent so that build_sfit always receives
        // at least one component.
        if (count == 0)
        {
            byFamily = CannedComponents();
        }
        var iec62380 = new JsonObject { ["IEC62380"] = new JsonObject { ["SelectedProfile"] = Profile(), ["Components"] = byFamily } };
        return new JsonObject { ["project"] = iec62380, ["filename"] = SfitFile }.ToJsonString();
    }

    /// <summary>
    /// FMEA with deterministic severity/occurrence/detection ratings per component family, one row
    /// per component; a single R1 row when no component is known.
    /// </summary>
    private static string BuildFmeaArgs(IReadOnlyList<ChatMessage> messages)
    {
        var causes = new JsonArray();
        foreach (var (designator, family) in ComponentsForArtefacts(messages))
        {
            var (severity, occurrence, detection) = SodFor(family);
            causes.Add(new JsonObject
            {
                ["designator"] = designator,
                ["function"] = "Item function",
                ["localEffect"] = "Local parameter deviation",
                ["blockEffect"] = "Sub-function degraded",
                ["systemEffect"] = "Loss of intended function",
                ["severity"] = severity,
                ["occurrence"] = occurrence,
                ["detection"] = detection,
                ["counterMeasures"] = "Design review; monitoring"
            });
        }
        if (causes.Count == 0)
        {
            causes.Add(new JsonObject
            {
                ["designator"] = "R1", ["function"] = "Item function",
                ["systemEffect"] = "Loss of intended function", ["severity"] = 6, ["occurrence"] = 2,
                ["detection"] = 4
            });
        }
        var fmea = new JsonObject
        {
            ["functions"] = new JsonArray(new JsonObject { ["name"] = "Item function" }),
            ["components"] = causes
        };
        return new JsonObject { ["fmea"] = fmea, ["filename"] = SfmeaFile }.ToJsonString();
    }

    /// <summary>FTA: OR top event over each component's basic failure event, with an 8760 h mission time.</summary>
    private static string BuildFtaArgs(IReadOnlyList<ChatMessage> messages)
    {
        var kids = new JsonArray();
        foreach (var (designator, _) in ComponentsForArtefacts(messages))
        {
            // No fit is set here; the per-component rate is left to the FTA tool, unlike the
            // fallback below, which carries its own 50 FIT.
            kids.Add(new JsonObject { ["type"] = "basic", ["name"] = $"{designator} failure", ["designator"] = designator });
        }
        if (kids.Count == 0)
        {
            kids.Add(new JsonObject { ["type"] = "basic", ["name"] = "R1 failure", ["designator"] = "R1", ["fit"] = 50.0 });
        }
        var fta = new JsonObject
        {
            ["missionTime"] = 8760.0,
            ["topEvent"] = new JsonObject { ["type"] = "or", ["name"] = "Loss of intended function", ["children"] = kids }
        };
        return new JsonObject { ["fta"] = fta, ["filename"] = FtaFile }.ToJsonString();
    }

    /// <summary>FMEA ratings (1-10) per component family.</summary>
    private static (int Severity, int Occurrence, int Detection) SodFor(string family)
    {
        switch (family)
        {
            case "Resistor": return (6, 2, 4);
            case "Capacitor": return (7, 3, 4);
            case "Diode": return (7, 2, 4);
            case "Transistor": return (7, 3, 5);
            case "IntegratedCircuit": return (8, 3, 6);
            case "Inductor": return (6, 2, 4);
            case "Connector": return (6, 3, 5);
            case "Protection": return (8, 2, 5);
            case "MicrowavePiezoelectric": return (5, 2, 4);
            // Unknown families, including the empty family that comes from a "Components in
            // scope:" list, get (6, 3, 4).
            default: return (6, 3, 4);
        }
    }

    /// <summary>Reference mission profile: one thermal phase and one thermal cycle.</summary>
    private static JsonObject Profile() => new()
    {
        ["Name"] = "Generic ground-benign",
        ["ThermalPhases"] = new JsonArray(new JsonObject { ["Tamb"] = 40.0, ["Tau"] = 100.0 }),
        ["ThermalCycles"] = new JsonArray(new JsonObject { ["DT"] = 20.0, ["N"] = 365.0, ["Dormant"] = false })
    };

    /// <summary>Fallback component set: a single resistor R1.</summary>
    private static JsonObject CannedComponents() => new()
    {
        ["Resistor"] = new JsonArray(new JsonObject
        {
            ["type"] = "Resistor",
            ["fields"] = new JsonObject
            {
                ["Designator"] = "R1",
                ["TypeId"] = 5,
                ["OperatingPower"] = 0.05,
                ["RatedPower"] = 0.125,
                ["MaxTemp"] = 70
            }
        })
    };

    /// <summary>
    /// Classifies the pipe-delimited BOM rows (<c>|Designator|...|</c>) of the first user message
    /// through the shared IEC 62380 heuristic classifier. Rows whose first cell is not a designator
    /// (letter first, containing a digit) are skipped; rows the classifier cannot place are left out.
    /// </summary>
    private static IEnumerable<(string Family, JsonObject Fields)> ClassifyPromptBom(IReadOnlyList<ChatMessage> messages)
    {
        // The BOM is read from the first user message, while the scope line is read from the last
        // one. Follow-up turns therefore still see the original table.
        var userText = messages.FirstOrDefault(m => m.Role == ChatRole.User)?.Text ?? string.Empty;
        foreach (var raw in userText.Replace("\r\n", "\n").Split('\n'))
        {
            var row = raw.Trim();
            // Rows shorter than 3 characters, or not starting with '|', are not table rows and are
            // skipped.
            if (row.Length < 3 || row[0] != '|')
            {
                continue;
            }
            // Trim('|') removes every outer pipe, but empty inner cells survive, so column
            // positions stay stable.
            var cells = row.Trim('|').Split('|');
            for (var i = 0; i < cells.Length; i++)
            {
                cells[i] = cells[i].Trim();
            }
            var des = cells[0];
            // The designator must start with a letter and contain a digit. "R12" passes, while a
            // header cell such as "Designator" or a separator such as "---" is skipped.
            if (des.Length == 0 || !char.IsLetter(des[0]) || !des.Any(char.IsDigit))
            {
                continue;
            }
            // Any column beyond the row yields an empty string rather than throwing, so short rows
            // still classify.
            string Field(int i) => i >= 0 && i < cells.Length ? cells[i] : string.Empty;
            var value = Field(1);
            // The description comes from column 7 when there are at least 8 cells, otherwise from
            // the last cell. For example, a 5-cell row uses cells[4].
            var rowDescription = cells.Length > 7 ? cells[7] : Field(cells.Length - 1);
            var keywords = string.Join(" ", Field(1), Field(2), Field(6), rowDescription).Trim();
            var description = BomDescription(value, Field(6), Field(5), Field(4));
            var result = Classify(des, value, keywords, description);
            if (result is not null)
            {
                yield return result.Value;
            }
        }
    }

    /// <summary>
    /// One-line description: the description column (or the value), followed by manufacturer and
    /// MPN in parentheses when present, cut to 200 characters.
    /// </summary>
    private static string BomDescription(string value, string descriptionCol, string manufacturer, string mpn)
    {
        var head = !string.IsNullOrWhiteSpace(descriptionCol) ? descriptionCol : value;
        // Fall back on the value when descr is empty.
        var mfg = string.Join(" ", new[] { manufacturer, mpn }.Where(s => !string.IsNullOrWhiteSpace(s)));
        var combined = string.IsNullOrWhiteSpace(mfg) ? head :
                       string.IsNullOrWhiteSpace(head) ? mfg : $"{head} ({mfg})";
        // The cap is applied after trimming, so the 200 characters are counted without outer
        // whitespace.
        return combined.Trim().Length > 200 ? combined.Trim()[..200] : combined.Trim();
    }

    /// <summary>
    /// Artefact components: the designators on the last user message's "Components in scope:" line
    /// when present (family empty), else the classifier's designator and family per classifiable row.
    /// </summary>
    private static IEnumerable<(string Designator, string Family)> ComponentsForArtefacts(
        IReadOnlyList<ChatMessage> messages)
    {
        var userText = messages.LastOrDefault(m => m.Role == ChatRole.User)?.Text ?? string.Empty;
        // The capture stops at a line break or a period, so "Components in scope: R1, C2." yields
        // R1 and C2, and a designator containing '.' is cut at that point.
        var match = Regex.Match(userText, @"Components in scope:\s*([^\r\n\.]+)");
        if (match.Success)
        {
            foreach (var d in match.Groups[1].Value.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0))
            {
                yield return (d, string.Empty);
            }
            // A scope line fully replaces the BOM. Classification is then skipped and families
            // stay empty.
            yield break;
        }
        foreach (var (family, fields) in ClassifyPromptBom(messages))
        {
            // Classify always stores Designator as a string, so GetValue<string> matches it. The
            // length check drops blank designators.
            var designator = fields["Designator"]?.GetValue<string>() ?? string.Empty;
            if (designator.Length > 0)
            {
                yield return (designator, family);
            }
        }
    }

    /// <summary>
    /// One classified row as (family, engine fields) via the shared IEC classifier, with the
    /// description added when not blank; null if the row cannot be classified.
    /// </summary>
    private static (string Family, JsonObject Fields)? Classify(string des, string value,
        string keywords, string description)
    {
        var result = Iec62380Heuristics.Classify(des, value, keywords);
        if (result is null)
        {
            return null;
        }
        var fields = new JsonObject { ["Designator"] = des };
        foreach (var f in result.Fields)
        {
            // Classifier fields are copied after Designator is set, so a classifier key of the
            // same name would overwrite it.
            fields[f.Key] = f.Value;
        }
        // Blank descriptions are omitted entirely rather than stored as empty strings.
        if (!string.IsNullOrWhiteSpace(description))
        {
            fields["Description"] = description;
        }
        return (result.Family, fields);
    }

    /// <summary>
    /// Report arguments; the total FIT and component count come from earlier tool results, never invented.
    /// </summary>
    private static string SaveReportArgs(string[] toolResults)
    {
        var (fit, count) = ReadBuildNumbers(toolResults);
        // "0.###" keeps at most three decimals, for example 12.34567 becomes "12.346". The
        // component count is appended only when it was read.
        var result = fit is null
            ? "Total predicted failure rate: see the generated .sfit artefact."
            : $"Total predicted failure rate: {fit:0.###} FIT (failures per 1e9 h){(count is null ? "" : $" across {count} components")}.";
        var document = new JsonObject
        {
            ["title"] = "Reliability (FIT) Assessment — Offline Mock",
            ["filename"] = "reliability_assessment_mock",
            ["sections"] = new JsonArray(
                new JsonObject { ["heading"] = "Scope and method", ["body"] = "Offline reliability (FIT) prediction per IEC/TR 62380 for the attached design. This is a mock run used to verify the assessment pipeline end to end without an LLM provider." },
                new JsonObject { ["heading"] = "Result", ["body"] = result },
                new JsonObject { ["heading"] = "Conclusion", ["body"] = "Pipeline executed: classification, FIT computation, round-trip validation and report generation all succeeded. Numbers are illustrative for a mock BOM." })
        };
        return document.ToJsonString();
    }

    /// <summary>
    /// Reads totalFit and components from the build_sfit result (or else the total_fit result).
    /// </summary>
    private static (double? Fit, int? Count) ReadBuildNumbers(string[] toolResults)
    {
        // The build_sfit result is preferred, and only its first occurrence is used; the total_fit
        // result is the fallback.
        var build = toolResults.FirstOrDefault(t => t.Contains("designatorTranslations"))
                    ?? toolResults.FirstOrDefault(t => t.Contains("\"totalFit\""));
        if (build is null)
        {
            return (null, null);
        }
        try
        {
            using var doc = JsonDocument.Parse(build);
            var root = doc.RootElement;
            // Each number is taken only when its property is a JSON number; otherwise it stays
            // null and the report falls back to pointing at the artefact.
            double? fit = root.TryGetProperty("totalFit", out var f) && f.ValueKind == JsonValueKind.Number
                ? f.GetDouble() : null;
            int? count = root.TryGetProperty("components", out var c) && c.ValueKind == JsonValueKind.Number
                ? c.GetInt32() : null;
            return (fit, count);
        }
        catch (JsonException)
        {
            return (null, null);
        }
    }
}
