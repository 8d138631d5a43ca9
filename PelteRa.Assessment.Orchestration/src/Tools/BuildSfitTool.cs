using System.Text.Json;
using PelteRa.Assessment.Core.Fit;

namespace PelteRa.Assessment.Orchestration.Tools;

/// <summary>
/// Build / extend a reliability <c>.sfit</c> from a classified BOM (FIT per IEC 62380).
/// </summary>
/// <remarks>
/// The LLM classifies each BOM row into a family + canonical parameters; this tool hands
/// that structure to the deterministic <see cref="SfitProject"/> pipeline and persists the
/// file. Returns a small JSON summary so the model can chain the next step
/// ("FIT is 419 — now build the FMEA").
/// </remarks>
public sealed class BuildSfitTool : IAssessmentTool
{
    public string Name => "build_sfit";

    public string Description =>
        "Build or extend a reliability (.sfit) from a classified BOM per IEC/TR 62380. For a large BOM, call repeatedly with small batches (~10-15 components) using the SAME filename — each call MERGES its batch into the file, so keep every call's JSON small and well-formed. Put SelectedProfile in the first call only. Translates designators, recomputes FIT over the merged whole, and saves. Returns total FIT, component count, whether it appended, and designator translations.";

    public string ParametersSchema => """
        {
          "type": "object",
          "properties": {
            "project": {
              "type": "object",
              "description": "Classified BOM, shape { \"IEC62380\": { \"MissionProfiles\": [...], \"SelectedProfile\": {...}, \"Components\": { \"Resistor\": [{\"type\":\"Resistor\",\"fields\":{...}}], ... } } }."
            },
            "filename": { "type": "string", "description": "Output .sfit file name ONLY (a bare name like \"project.sfit\" — no folders/paths; it is always written into the assessment's output directory).", "default": "project.sfit" },
            "overwrite": { "type": "boolean", "description": "When true, REPLACE the file with this project instead of merging into an existing one. Use this when editing/iterating on an existing .sfit (send the full updated project) so components are not duplicated.", "default": false }
          },
          "required": ["project"]
        }
        """;

    public Task<string> ExecuteAsync(string argumentsJson, ToolContext context, CancellationToken cancellationToken = default)
    {
        // Arguments are parsed once here; a payload that is not valid JSON throws before any file
        // is touched.
        using var args = System.Text.Json.JsonDocument.Parse(argumentsJson);
        var root = args.RootElement;

        // The bridge expects { "IEC62380": { ... } }. The model is instructed to send
        // exactly that — the classified BOM under an "project" object — but it often
        // drifts: it emits the family BUCKETS ({ ..., "Components": [...] }) directly
        // under "project" (collapsing the wrapper), a top-level wrapper ("bom" /
        // "classified_bom" / "data"), the bare bucket map (no outer key at all), or
        // — worst case — an arguments object the response-token cap truncated to "{}".
        // Normalise every shape before SfitJsonBridge.FromJson, so the model converges
        // instead of looping on the error.
        var raw = ResolveProjectRawText(root);

        // Treat a missing or non-string filename as the default.
        var fileName = root.TryGetProperty("filename", out var fn) && fn.ValueKind == System.Text.Json.JsonValueKind.String
            ? fn.GetString()
            : "project.sfit";
        // Resolve keeps only the bare file name, so a name carrying folders still lands in the
        // working directory.
        var path = context.Resolve(fileName!);

        // Only a JSON literal true turns overwrite on; a string "true" or a number still merges.
        var overwrite = root.TryGetProperty("overwrite", out var ow)
            && ow.ValueKind == System.Text.Json.JsonValueKind.True;

        // Default is MERGE: a large BOM can't be emitted in one call (the model's response
        // token cap cuts it off), so the assessment builds it up across several small calls.
        // If the file already exists, fold this batch's components into it instead of
        // overwriting it.
        var importProject = SfitJsonBridge.FromJson(raw);
        var appended = false;
        // Merge happens only when the file already exists; the first call of a batched build just
        // writes its own components.
        if (!overwrite && File.Exists(path))
        {
            var merged = SfitProject.Load(path);
            merged.MergeFrom(importProject);
            // From here the merged whole replaces the batch, so translation and FIT below cover
            // every batch so far, not only this one.
            importProject = merged;
            appended = true;
        }

        // Order matters: the mission profile must be present before FIT is recomputed, and
        // designators are translated first so FIT and the log refer to the converted names.
        importProject.EnsureMissionProfile();
        importProject.TranslateDesignators();
        importProject.RecomputeFit();

        // No components here means the model called build_sfit without any (or with
        // unreadable) classified components — there is nothing to sum. Don't produce a
        // 0-FIT file and a 0-FIT report; send the model back to actually classify the
        // bill of materials and call this tool again with the parts.
        if (importProject.ComponentCount() == 0)
        {
            // Returns an error result instead of throwing, and nothing is saved, so an existing
            // file is left as it was.
            return Task.FromResult(System.Text.Json.JsonSerializer.Serialize(new
            {
                file = fileName,
                components = 0,
                error = "No components were classified, so no FIT was computed. Read the attached bill-of-materials table and classify EVERY row into an IEC 62380 family (Resistor, Capacitor, Diode, Inductor, Transistor, IntegratedCircuit, Connector, Protection, …) with its integer TypeId, then call build_sfit again with them under \"Components\". Do NOT call build_sfit with empty Components, and do NOT write the report until a non-zero total FIT has been computed from real components."
            }, ToolJson.Options));
        }

        // A non-finite total (NaN/Infinity) means some component carried a missing or
        // zero stress parameter. Clamping it to 0 and writing CurrentFit=0 would seed
        // the FMEA/FTA with a bogus 0 so the report inflates SPF to ~100%. Send the
        // model back with the exact missing fields so it fixes the classification.
        var total = importProject.TotalFit();
        // Checked before Save, so a NaN or Infinity total never reaches disk and never seeds the
        // FMEA or FTA.
        if (!double.IsFinite(total))
        {
            var offenders = importProject.NonFiniteComponents();
            return Task.FromResult(System.Text.Json.JsonSerializer.Serialize(new
            {
                file = fileName,
                components = importProject.ComponentCount(),
                totalFit = total,
                offendingComponents = offenders.ToArray(),
                error = "Total FIT is non-finite (NaN/Infinity) because these components have invalid or missing stress parameters: ["
                    + string.Join(", ", offenders) + "]. Provide the missing fields "
                    + "(e.g. an aluminium electrolytic capacitor needs AppliedRippleVoltage and a non-zero RatedRippleVoltage; "
                    + "any part needs non-zero rated voltage/power/current) and call build_sfit again. Do NOT write the report until the total FIT is finite."
            }, ToolJson.Options));
        }

        // Saved only after both checks pass; every early return above leaves the file untouched.
        importProject.Save(path);

        return Task.FromResult(System.Text.Json.JsonSerializer.Serialize(new
        {
            file = fileName,
            appended,
            totalFit = total,
            components = importProject.ComponentCount(),
            designatorTranslations = importProject.DesignatorLog
                .Select(e => new { original = e.Original, converted = e.Converted, type = e.Type })
                .ToArray()
        }, ToolJson.Options));
    }

    /// <summary>
    /// Extracts the <c>{"IEC62380": …}</c> object the bridge expects from whatever
    /// shape the model sent. Normalises, by fallback and in priority order:
    /// <list type="number">
    ///   <item><c>{"project": {"IEC62380": {…}}}</c> / <c>{"project": {buckets…}}</c> /
    ///         <c>{"project": "&lt;json-string&gt;"}</c>;</item>
    ///   <item>a top-level wrapper <c>"bom"</c> / <c>"BOM"</c> /
    ///         <c>"classified_bom"</c> / <c>"classifiedBom"</c> / <c>"data"</c>;</item>
    ///   <item>the arguments object itself being the bucket map;</item>
    ///   <item>pick the <c>IEC62380</c> key out of the resolved object, or treat the
    ///         resolved object as the bucket map directly.</item>
    /// </list>
    /// </summary>
    private static string ResolveProjectRawText(System.Text.Json.JsonElement root)
    {
        var candidate = root;

        // When "project" is present the alias wrappers below are never tried, even if "project"
        // turns out unusable and the fallback falls back to the whole arguments object.
        if (root.TryGetProperty("project", out var project))
        {
            if (project.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                candidate = project;
            }
            else if (project.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                // Model sent the project as a JSON-encoded string — parse it if it is an object.
                try
                {
                    // A null string becomes empty, which fails to parse and lands in the catch,
                    // leaving the whole arguments object as the candidate.
                    using var inner = System.Text.Json.JsonDocument.Parse(project.GetString() ?? string.Empty);
                    if (inner.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object)
                    {
                        // Clone is needed because inner is disposed at the end of this block and
                        // candidate is read after it.
                        candidate = inner.RootElement.Clone();   // detach from the disposed doc
                    }
                }
                catch (System.Text.Json.JsonException)
                {
                    // Not valid JSON in the string — fall through to the checks below.
                }
            }
        }
        else
        {
            // No "project" key, but the model may have wrapped it differently.
            foreach (var alias in new[] { "bom", "BOM", "classified_bom", "classifiedBom", "data" })
            {
                // Alias keys are matched case-sensitively and in array order; the first one
                // holding an object wins.
                if (root.TryGetProperty(alias, out var wrapped) && wrapped.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    candidate = wrapped;
                    break;
                }
            }
        }

        // `candidate` is now either { "IEC62380": {...} } or the bucket map.
        // Pull the IEC62380 payload out when keyed; otherwise take the candidate itself
        // as the bucket map (e.g. { "Components": { "Resistor": [...] } }).
        JsonElement payload;
        // The IEC62380 key is matched case-insensitively, unlike the wrapper keys above.
        if (TryGetPropertyCI(candidate, "IEC62380", out var keyed) && keyed.ValueKind == JsonValueKind.Object)
        {
            payload = keyed;
        }
        else if (LooksLikeClassifiedBom(candidate))
        {
            payload = candidate;
        }
        else
        {
            // Keys are listed from the arguments object, not the candidate, so the message shows
            // what the model actually sent; an empty list points at a truncated call.
            var seen = TopKeys(root).ToList();
            throw new ArgumentException(
                "build_sfit: could not find the classified BOM. Expected { \"project\": { \"IEC62380\": { \"SelectedProfile\": {...}, \"Components\": { \"Resistor\": [...], \"Capacitor\": [...] } } } }. "
                + (seen.Count == 0
                    ? "Received an empty arguments object — the BOM was not provided (if the model emitted a long classified BOM, it may have been cut off by the response token limit)."
                    : "Received top-level keys: [" + string.Join(", ", seen) + "]."));
        }

        // The payload is always re-wrapped, so the bridge sees one shape whichever form arrived.
        return "{\"IEC62380\":" + payload.GetRawText() + "}";
    }

    /// <summary>Case-insensitive direct-property lookup.</summary>
    private static bool TryGetPropertyCI(JsonElement obj, string name, out JsonElement value)
    {
        if (obj.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in obj.EnumerateObject())
            {
                // Returns the first match; if an object holds both "Components" and "components",
                // the later one is ignored.
                if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = prop.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }

    /// <summary>True when the object has the markers of a classified BOM (Components / MissionProfiles / SelectedProfile).</summary>
    private static bool LooksLikeClassifiedBom(JsonElement obj)
        => TryGetPropertyCI(obj, "Components", out _)
        || TryGetPropertyCI(obj, "MissionProfiles", out _)
        || TryGetPropertyCI(obj, "SelectedProfile", out _);

    /// <summary>
    /// Yields nothing for a non-object root, which the caller reports as an empty arguments object.
    /// </summary>
    private static IEnumerable<string> TopKeys(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in root.EnumerateObject())
            {
                yield return prop.Name;
            }
        }
    }
}
