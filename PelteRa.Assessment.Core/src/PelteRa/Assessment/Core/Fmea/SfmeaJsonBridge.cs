/*
 * Converts between the in-memory SFMEA project model and loosely shaped JSON. ToJson writes a
 * function list and flat item rows. FromJson reads such rows back, accepting several spellings for
 * each key. FromComponents turns each component row into one item per failure mode returned by
 * Iec62380FailureModes.For. EnsureComponentCoverage adds such rows to an existing project for
 * components no item yet names. The builders share the lookup helpers TryGet, Str, Num and Bool.
 * Each builder numbers functions through its local Ensure, which matches names case-insensitively
 * and files blank names under "General".
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelteRa.Assessment.Core.Fit;

namespace PelteRa.Assessment.Core.Fmea;

/// <summary>
/// JSON bridge between <see cref="SfmeaProject"/> and the plain FMEA JSON used by the fmea-editor,
/// plus the AST "Components" table (designator/type → IEC TR 62380 failure modes with
/// ratio α).
///
/// Plain FMEA JSON:
/// <code>
/// { "functions": ["ADC","VBG" | { "name": "...", "description": "..." }],
///   "items": [ { "function", "name", "type", "description", "failureMode", "localEffect",
///                "blockEffect", "systemEffect", "severity", "occurrence", "detection",
///                "counterMeasures", "observations", "componentDesignator", "modeRatio", "itemFit",
///                "safetyViolation", "safetyControlled", "assumptions" } ] }
/// </code>
///
/// FromComponents expands each catalogue component into one FMEA item per failure mode of its
/// family/type/environment (TR 62380), pre-filled with that component's FIT and mode ratio α.
/// </summary>
public static class SfmeaJsonBridge
{
    /// <summary>
    /// Ids are not written. Reading the output back through FromJson numbers items from 0 in
    /// enumeration order, and numbers functions in the order their names are first seen.
    /// </summary>
    public static string ToJson(SfmeaProject project, bool indented = true)
    {
        ProjectFileModel data = project.Data;

        JsonArray functions = new();
        foreach (FunctionModel fn in data.FunctionModels.Values)
        {
            JsonObject fo = new() { ["name"] = fn.Name };
            if (!string.IsNullOrEmpty(fn.Description)) fo["description"] = fn.Description;
            functions.Add(fo);
        }

        JsonArray items = new();
        foreach (ItemModel it in data.ItemModels.Values)
        {
            // Numeric and boolean fields are always written, even when zero or false. This lets
            // FromJson read back a ModeRatio of 0 instead of falling back to its default of 1.0.
            JsonObject o = new()
            {
                ["name"] = it.Name,
                ["componentDesignator"] = it.ComponentDesignator,
                ["type"] = it.Type,
                ["failureMode"] = it.FailureMode,
                ["severity"] = it.Severity,
                ["occurrence"] = it.Occurrence,
                ["detection"] = it.Detection,
                ["modeRatio"] = it.ModeRatio,
                ["itemFit"] = it.ItemFit,
                ["safetyViolation"] = it.SafetyViolation,
                ["safetyControlled"] = it.SafetyControlled,
            };
            // If FunctionId has no matching function, or that function's name is empty, the
            // "function" key is left out. FromJson then assigns the item to "General".
            if (data.FunctionModels.TryGetValue(it.FunctionId, out FunctionModel? itemFunction) && !string.IsNullOrEmpty(itemFunction.Name))
                o["function"] = itemFunction.Name;
            // Text fields are written only when non-empty. FromJson turns a missing key back into
            // an empty string, so nothing is lost on the round trip.
            AddIf(o, "description", it.Description);
            AddIf(o, "localEffect", it.LocalEffect);
            AddIf(o, "blockEffect", it.BlockEffect);
            AddIf(o, "systemEffect", it.SystemEffect);
            AddIf(o, "counterMeasures", it.CounterMeasures);
            AddIf(o, "observations", it.Observations);
            AddIf(o, "assumptions", it.Assumptions);
            items.Add(o);
        }

        JsonObject root = new() { ["functions"] = functions, ["items"] = items };
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = indented });
    }

    /// <summary>
    /// Skips both null and empty values, so optional keys never appear with an empty value.
    /// </summary>
    private static void AddIf(JsonObject o, string key, string? value)
    {
        if (!string.IsNullOrEmpty(value)) o[key] = value;
    }

    /// <summary>
    /// Build an FMEA from AST components JSON: { components: [{designator,type,value,description}] } —
    /// one FMEA item per TR 62380 failure mode of the component's family/type/environment,
    /// pre-filled with the component FIT and mode ratio α.
    /// </summary>
    /// <param name="resolveComponent">
    /// Optional data-driven resolver (e.g. the AST FIT-table path or a merged vendor table).
    /// Tried first; falls back to the row's family/type and finally <see cref="Iec62380Heuristics"/>.
    /// </param>
    public static SfmeaProject FromComponents(string json, Func<string, ComponentInfo?>? resolveComponent = null)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;

        ProjectFileModel model = new();
        // Case-insensitive, so "ADC" and "adc" resolve to the same function id. The spelling seen
        // first becomes the stored name.
        Dictionary<string, int> functionIdByName = new(StringComparer.OrdinalIgnoreCase);
        int nextFunctionId = 0;

        // Item ids run from 0 across all components in input order, so they never collide inside
        // this fresh model.
        int nextItem = 0;
        // Declared functions are created before any component is read, so they get the lowest ids
        // and keep their descriptions. Ensure never updates an existing entry, so a later
        // duplicate's description is dropped.
        if (TryGet(root, out JsonElement fnArr, "functions", "Functions")
            && fnArr.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement f in fnArr.EnumerateArray())
            {
                if (f.ValueKind == JsonValueKind.String)
                {
                    Ensure(f.GetString(), null);
                }
                else if (f.ValueKind == JsonValueKind.Object)
                {
                    Ensure(
                        Str(f, "name", "Name"),
                        Str(f, "description", "Description"));
                }
            }
        }

        // Accept object { components: [...] }.
        if (TryGet(root, out JsonElement compArr, "components", "Components", "parts")
            && compArr.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement c in compArr.EnumerateArray())
            {
                // Entries that are not objects (strings, numbers, null) are skipped without
                // creating anything.
                if (c.ValueKind != JsonValueKind.Object)
                    continue;

                // The first key present wins. With none of them present the designator is empty
                // and item names become the bare mode name.
                string designator = Str(c, "designator", "componentDesignator", "Designator", "name") ?? string.Empty;
                // A component with no function key goes to "General". The function is created here
                // even if the component later yields no failure modes.
                int fnId = Ensure(Str(c, "function", "Function"), null);
                ComponentInfo? ci = resolveComponent?.Invoke(designator);
                // Family precedence is: resolver result, then the row's family or type, then
                // heuristic classification of designator and description, then "Generic". For
                // example, {designator:"R1", type:"Resistor"} with no resolver gives "Resistor".
                string family = ci?.Family
                    ?? Str(c, "family", "Family", "type", "Type")
                    ?? Iec62380Heuristics.Classify(designator, null, Str(c, "description"))?.Family
                    ?? "Generic";
                // Type and environment are only known from the resolver. Without it they stay null
                // and the mode list depends on the family alone.
                int? typeId = ci?.TypeId;
                int? envId = ci?.EnvironmentId;
                // FIT comes only from the resolver; the component row's own keys are not read for
                // it. If there is no resolver, or it returns null, every item gets 0.
                double fit = ci?.Fit ?? 0.0;
                double sev = Num(c, "severity", "Severity", "s", "S") ?? 0.0;
                double occ = Num(c, "occurrence", "Occurrence", "o", "O") ?? 0.0;
                double det = Num(c, "detection", "Detection", "d", "D") ?? 0.0;
                string localEffect = Str(c, "localEffect", "local_effect", "local") ?? string.Empty;
                string blockEffect = Str(c, "blockEffect", "block_effect", "next") ?? string.Empty;
                string systemEffect = Str(c, "systemEffect", "system_effect", "end") ?? string.Empty;
                string counterMeasures = Str(c, "counterMeasures", "controls", "currentControls") ?? string.Empty;
                string observations = Str(c, "observations", "recommendedAction", "action") ?? string.Empty;
                string assumptions = Str(c, "assumptions") ?? string.Empty;
                // SafetyControlled is not read from component rows, so generated items keep its
                // default of false.
                bool safetyViolation = Bool(c, "safetyViolation", "SafetyViolation") ?? false;

                // An empty mode list produces no items for this component.
                IReadOnlyList<FailureMode> modes = Iec62380FailureModes.For(family, typeId, envId);
                foreach (FailureMode fm in modes)
                {
                    // For example, designator "U3" and mode "Short" give the name "U3 Short".
                    string modeName = string.IsNullOrEmpty(designator)
                        ? fm.Mode
                        : $"{designator} {fm.Mode}";

                    // All items from one component share its FIT, effects and S/O/D values. They
                    // differ only in Name, FailureMode and ModeRatio.
                    ItemModel item = new()
                    {
                        Id = nextItem++,
                        FunctionId = fnId,
                        Name = modeName,
                        Type = family,
                        FailureMode = fm.Mode,
                        ModeRatio = fm.Ratio,
                        ItemFit = fit,
                        ComponentDesignator = designator,
                        LocalEffect = localEffect,
                        BlockEffect = blockEffect,
                        SystemEffect = systemEffect,
                        CounterMeasures = counterMeasures,
                        Observations = observations,
                        Assumptions = assumptions,
                        Severity = sev,
                        Occurrence = occ,
                        Detection = det,
                        SafetyViolation = safetyViolation,
                    };
                    model.ItemModels[item.Id] = item;
                }
            }
        }

        return new SfmeaProject(model);

        // ---- local helper: resolve-or-create function row by name ----
        int Ensure(string? name, string? description)
        {
            // Null or whitespace names become "General", and other names are trimmed. So " adc "
            // joins an existing "ADC".
            string key = string.IsNullOrWhiteSpace(name) ? "General" : name.Trim();
            if (functionIdByName.TryGetValue(key, out int existing))
                return existing;

            int id = nextFunctionId++;
            model.FunctionModels[id] = new FunctionModel
            {
                Id = id,
                Name = key,
                Description = description ?? string.Empty,
            };
            functionIdByName[key] = id;
            return id;
        }
    }

    /// <summary>
    /// If some AST components have no FMEA rows yet (e.g. partial import), append default TR 62380
    /// rows for them from <c>infoMap[designator]</c> (FIT + family). No-op when everything is already
    /// covered.
    /// </summary>
    public static int EnsureComponentCoverage(
        SfmeaProject project,
        IReadOnlyDictionary<string, ComponentInfo> infoMap,
        IReadOnlyDictionary<string, double>? fitByDesignator = null)
    {
        // A null or empty map adds nothing and returns 0.
        if (infoMap == null || infoMap.Count == 0)
            return 0;

        ProjectFileModel data = project.Data;
        // A component counts as covered if any item carries its designator, however many of its
        // modes are present. Matching ignores case.
        HashSet<string> represented = new(StringComparer.OrdinalIgnoreCase);
        foreach (ItemModel it in data.ItemModels.Values)
        {
            if (!string.IsNullOrEmpty(it.ComponentDesignator))
                represented.Add(it.ComponentDesignator);
        }

        // Starts at the largest existing item id plus one, so appended items never overwrite
        // existing rows.
        int nextItem = SfmeaProject.NextId(data.ItemModels.Keys);
        // Resolved only when the first uncovered component is reached, so a fully covered project
        // gets no new function.
        int? generalFn = null;
        int added = 0;

        foreach (KeyValuePair<string, ComponentInfo> kv in infoMap)
        {
            string designator = kv.Key;
            // Because covered designators are added to the set below, a map key differing only in
            // case from one already handled is also skipped.
            if (string.IsNullOrEmpty(designator) || represented.Contains(designator))
                continue;

            ComponentInfo ci = kv.Value;
            // A FIT in fitByDesignator overrides the component's own FIT. The lookup uses that
            // dictionary's own comparer.
            double fit = fitByDesignator != null && fitByDesignator.TryGetValue(designator, out double f)
                ? f
                : ci.Fit;
            // Computed once with ??= and reused, so every appended item lands in the same
            // function.
            int fn = generalFn ??= ResolveGeneralFunction(data);
            IReadOnlyList<FailureMode> modes = Iec62380FailureModes.For(ci.Family, ci.TypeId, ci.EnvironmentId);
            foreach (FailureMode fm in modes)
            {
                ItemModel it = new()
                {
                    Id = nextItem++,
                    FunctionId = fn,
                    Name = string.IsNullOrEmpty(designator) ? fm.Mode : $"{designator} {fm.Mode}",
                    Type = ci.Family,
                    FailureMode = fm.Mode,
                    ModeRatio = fm.Ratio,
                    ItemFit = fit,
                    ComponentDesignator = designator,
                };
                data.ItemModels[it.Id] = it;
                added++;
            }
            represented.Add(designator);
        }

        // Returns the number of items added, not components. For example, two components with
        // three modes each return 6.
        return added;
    }

    /// <summary>
    /// Returns the first function the dictionary enumerates, whatever its name. A "General"
    /// function is created only when the project has no functions at all.
    /// </summary>
    private static int ResolveGeneralFunction(ProjectFileModel d)
    {
        foreach (FunctionModel fn in d.FunctionModels.Values)
            return fn.Id;

        int id = SfmeaProject.NextId(d.FunctionModels.Keys);
        d.FunctionModels[id] = new FunctionModel { Id = id, Name = "General", Description = string.Empty };
        return id;
    }

    /// <summary>
    /// Build a project from plain FMEA JSON (fmea-editor format).
    /// </summary>
    public static SfmeaProject FromJson(string json)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;

        ProjectFileModel model = new();
        // Case-insensitive like FromComponents, so rows naming "adc" and "ADC" share one function.
        Dictionary<string, int> functionIdByName = new(StringComparer.OrdinalIgnoreCase);
        int nextFunctionId = 0;

        int nextItem = 0;
        if (TryGet(root, out JsonElement fnArr, "functions", "Functions")
            && fnArr.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement f in fnArr.EnumerateArray())
            {
                if (f.ValueKind == JsonValueKind.String)
                {
                    Ensure(f.GetString(), null);
                }
                else if (f.ValueKind == JsonValueKind.Object)
                {
                    // Object entries here also accept "function" as the name key.
                    Ensure(
                        Str(f, "name", "Name", "function"),
                        Str(f, "description", "Description"));
                }
            }
        }

        JsonElement rows;
        // Rows may sit under any of these keys, or the whole document may be a bare array of rows.
        if (TryGet(root, out rows, "items", "Items", "rows", "Rows", "fmea", "Fmea")
            && rows.ValueKind == JsonValueKind.Array)
        {
            // ok
        }
        else if (root.ValueKind == JsonValueKind.Array)
        {
            rows = root;
        }
        else
        {
            // The default element's kind is Undefined, so the row loop is skipped and the project
            // holds only the declared functions.
            rows = default;
        }

        if (rows.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement row in rows.EnumerateArray())
            {
                // Non-object rows are skipped without using up an item id.
                if (row.ValueKind != JsonValueKind.Object)
                    continue;

                int fnId = Ensure(
                    Str(row, "function", "Function", "functionName"),
                    null);

                // Missing numbers default to 0, except ModeRatio, which defaults to 1.0 so a row
                // without a ratio counts its full FIT. The key "component" serves as a fallback
                // for both Name and ComponentDesignator.
                ItemModel it = new()
                {
                    Id = nextItem++,
                    FunctionId = fnId,
                    Name = Str(row, "name", "Name", "item", "component") ?? string.Empty,
                    Type = Str(row, "type", "Type") ?? string.Empty,
                    Description = Str(row, "description", "Description") ?? string.Empty,
                    FailureMode = Str(row, "failureMode", "failure_mode", "FailureMode", "mode") ?? string.Empty,
                    LocalEffect = Str(row, "localEffect", "local_effect", "LocalEffect", "local") ?? string.Empty,
                    BlockEffect = Str(row, "blockEffect", "block_effect", "BlockEffect", "nextEffect", "next") ?? string.Empty,
                    SystemEffect = Str(row, "systemEffect", "system_effect", "SystemEffect", "endEffect", "end") ?? string.Empty,
                    Severity = Num(row, "severity", "Severity", "s", "S") ?? 0.0,
                    Occurrence = Num(row, "occurrence", "Occurrence", "o", "O") ?? 0.0,
                    Detection = Num(row, "detection", "Detection", "d", "D") ?? 0.0,
                    CounterMeasures = Str(row, "counterMeasures", "controls", "CounterMeasures", "currentControls") ?? string.Empty,
                    Observations = Str(row, "observations", "Observations", "recommendedAction", "action") ?? string.Empty,
                    ModeRatio = Num(row, "modeRatio", "mode_ratio", "ModeRatio") ?? 1.0,
                    ItemFit = Num(row, "itemFit", "fit", "ItemFit") ?? 0.0,
                    ComponentDesignator = Str(row, "componentDesignator", "designator", "Designator", "component") ?? string.Empty,
                    Assumptions = Str(row, "assumptions", "Assumptions") ?? string.Empty,
                    SafetyViolation = Bool(row, "safetyViolation", "SafetyViolation") ?? false,
                    SafetyControlled = Bool(row, "safetyControlled", "SafetyControlled") ?? false,
                };
                model.ItemModels[it.Id] = it;
            }
        }

        return new SfmeaProject(model);

        // ---- local helper: resolve-or-create function row by name ----
        int Ensure(string? name, string? description)
        {
            string key = string.IsNullOrWhiteSpace(name) ? "General" : name.Trim();
            if (functionIdByName.TryGetValue(key, out int existing))
                return existing;

            int id = nextFunctionId++;
            model.FunctionModels[id] = new FunctionModel
            {
                Id = id,
                Name = key,
                Description = description ?? string.Empty,
            };
            functionIdByName[key] = id;
            return id;
        }
    }

    // ------------------------------------------------------------------ helpers

    private static bool TryGet(JsonElement obj, out JsonElement value, params string[] names)
    {
        if (obj.ValueKind == JsonValueKind.Object)
        {
            foreach (string n in names)
            {
                if (obj.TryGetProperty(n, out value))
                    return true;
            }
        }

        value = default;
        return false;
    }

    private static string? Str(JsonElement obj, params string[] names)
    {
        // Strings come back as they are, and numbers and booleans are turned into text. Null,
        // objects and arrays give null.
        if (TryGet(obj, out JsonElement e, names))
        {
            if (e.ValueKind == JsonValueKind.String)
                return e.GetString();
            if (e.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False)
                return e.ToString();
        }

        return null;
    }

    private static double? Num(JsonElement obj, params string[] names)
    {
        if (TryGet(obj, out JsonElement e, names))
        {
            // A number token that TryGetDouble rejects, and is not a string, yields null.
            if (e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out double d))
                return d;
            // Numeric strings are parsed with the invariant culture, so a decimal point is read
            // the same on every machine.
            if (e.ValueKind == JsonValueKind.String && double.TryParse(e.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double p))
                return p;
        }

        return null;
    }

    private static bool? Bool(JsonElement obj, params string[] names)
    {
        if (TryGet(obj, out JsonElement e, names))
        {
            if (e.ValueKind == JsonValueKind.True) return true;
            if (e.ValueKind == JsonValueKind.False) return false;
            // bool.TryParse ignores case, so "TRUE" is read as true, but "1" or "yes" yield null.
            if (e.ValueKind == JsonValueKind.String && bool.TryParse(e.GetString(), out bool b))
                return b;
        }

        return null;
    }
}
