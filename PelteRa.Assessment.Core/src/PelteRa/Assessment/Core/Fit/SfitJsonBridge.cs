/*
 * Converts between a project's IEC 62380 data and a JSON document shaped as an IEC62380 object
 * holding mission profiles, a selected profile and components grouped by family. ToJson walks each
 * family list and wraps every item as a type name plus its serialized fields. FromJson parses the
 * same shape back, mapping each group name through an alias table to a family and appending the
 * parsed items to that family's list. Reading uses lenient integer converters, so codes written as
 * 3.0 or "3" still load, while writing omits null properties. BuildProject chains parsing with
 * optional designator translation and recomputation.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
namespace PelteRa.Assessment.Core.Fit;
/// <summary>
/// Accepts integer fields written as JSON integers, integral floats or numeric strings, and rejects
/// fractions, out-of-range values and other token kinds with a JsonException.
/// </summary>
public sealed class TolerantInt32Converter : JsonConverter<int>
{
    public override int Read(ref Utf8JsonReader reader, Type t, JsonSerializerOptions o) => ReadInt(ref reader);
    public override void Write(Utf8JsonWriter w, int value, JsonSerializerOptions o) => w.WriteNumberValue(value);
    internal static int ReadInt(ref Utf8JsonReader reader)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.Number:
                // TryGetInt32 fails for text such as 3.0 or 1e2, so the double path below turns
                // those into 3 and 100, while 2.5 throws.
                if (reader.TryGetInt32(out int v)) return v;
                double db = reader.GetDouble();
                // The range check keeps the cast from overflowing; a value such as 3e9 falls
                // through to the throw.
                if (!double.IsInfinity(db) && db == Math.Floor(db) && db >= int.MinValue && db <= int.MaxValue) return (int)db;
                throw new JsonException($"Expected an integer but got the fractional value {db}.");
            case JsonTokenType.String:
                string s = reader.GetString()!;
                // Parsing uses the invariant culture, so separators in numeric strings do not
                // depend on the machine's locale.
                if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int iv)) return iv;
                // A string such as "2.0" or "1e3" becomes 2 or 1000; NaN fails the floor
                // comparison and Infinity fails the range check, so both throw.
                if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && d == Math.Floor(d) && d >= int.MinValue && d <= int.MaxValue) return (int)d;
                throw new JsonException($"Integer field received the descriptive string \"{s}\". The IEC/TR 62380 code fields (TypeId, UsageId, EnvironmentId, …) take a numeric 0-based code, not a description — e.g. a capacitor TypeId is 1 (ceramic class I), 2 (ceramic class II), 3 (tantalum), 4 (aluminium non-solid electrolyte), 5 (aluminium solid), 6 (aluminium polymer), 8 (NTC).");
            // Booleans, nulls, arrays and objects end here, so a null given for a non-nullable int
            // field fails.
            default: throw new JsonException($"Expected a number for an integer field, got {reader.TokenType}.");
        }
    }
}
/// <summary>
/// Lets a JSON null through as null for optional integer fields and applies the same tolerant rules
/// to every other token.
/// </summary>
public sealed class TolerantNullableInt32Converter : JsonConverter<int?>
{
    public override int? Read(ref Utf8JsonReader reader, Type t, JsonSerializerOptions o)
        => reader.TokenType == JsonTokenType.Null ? null : TolerantInt32Converter.ReadInt(ref reader);
    public override void Write(Utf8JsonWriter w, int? value, JsonSerializerOptions o)
    { if (value.HasValue) w.WriteNumberValue(value.Value); else w.WriteNullValue(); }
}
public static class SfitJsonBridge
{
    /// <summary>
    /// Reading options match property names case-insensitively, accept NaN and Infinity literals
    /// for floating-point fields, and let the two converters replace the default integer parsing.
    /// </summary>
    static readonly JsonSerializerOptions Options = BuildOptions();
    static JsonSerializerOptions BuildOptions() => new()
    { PropertyNameCaseInsensitive = true, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
      Converters = { new TolerantInt32Converter(), new TolerantNullableInt32Converter() } };
    /// <summary>
    /// Writing options drop null properties and emit non-finite doubles as named literals instead
    /// of failing; they carry no custom converters.
    /// </summary>
    static readonly JsonSerializerOptions WriteOptions = new()
    { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };
    /// <summary>
    /// Only used to list the valid names in the unknown-type error.
    /// </summary>
    static readonly string[] CanonicalTypes = { "Resistor","Capacitor","Diode","Inductor","Transistor","Optocoupler","Optoelectronics","IntegratedCircuit","SwitchKeyboard","Connector","Relay","Protection","Converter","Display","DiskDrive","MicrowavePiezoelectric","Pcb","Lamp","Generic" };
    /// <summary>
    /// Alias keys match case-insensitively, but a name that is not an alias must match a canonical
    /// family exactly, since the switch in AssignComponents compares with case.
    /// </summary>
    static readonly Dictionary<string,string> TypeAliases = new(StringComparer.OrdinalIgnoreCase)
    { ["Fuse"]="Protection",["PTC"]="Protection",["Varistor"]="Protection",["MOV"]="Protection",["TVS"]="Protection",["ESD"]="Protection",["SurgeProtector"]="Protection",["GasDischargeTube"]="Protection",
      ["FerriteBead"]="Inductor",["Ferrite"]="Inductor",["Choke"]="Inductor",["Coil"]="Inductor",["Transformer"]="Inductor",
      ["LED"]="Optoelectronics",["Photodiode"]="Optoelectronics",["Phototransistor"]="Optoelectronics",
      ["IC"]="IntegratedCircuit",["Microcontroller"]="IntegratedCircuit",["MCU"]="IntegratedCircuit",["Regulator"]="IntegratedCircuit",
      ["MOSFET"]="Transistor",["FET"]="Transistor",["BJT"]="Transistor",["Thyristor"]="Transistor",["Triac"]="Transistor",
      ["Zener"]="Diode",["Schottky"]="Diode",["Rectifier"]="Diode",
      ["Switch"]="SwitchKeyboard",["Button"]="SwitchKeyboard",["Keyboard"]="SwitchKeyboard",["Jumper"]="SwitchKeyboard",
      ["Opto"]="Optocoupler",
      ["Crystal"]="MicrowavePiezoelectric",["Oscillator"]="MicrowavePiezoelectric",["Resonator"]="MicrowavePiezoelectric",["Quartz"]="MicrowavePiezoelectric" };
    /// <summary>
    /// Only the IEC 62380 part of the data is written. With no such data the result is an empty
    /// IEC62380 object, and an empty profile list or a missing selected profile is left out.
    /// </summary>
    public static string ToJson(SfitProject project, bool indented = true)
    {
        var fit = project.Data.Iec62380Data;
        var top = new JsonObject();
        if (fit is not null)
        {
            var profiles = fit.MissionProfiles;
            if (profiles is not null && profiles.Count > 0)
            {
                var arr = new JsonArray();
                foreach (var p in profiles) arr.Add(JsonSerializer.SerializeToNode(p, WriteOptions));
                top["MissionProfiles"] = arr;
            }
            if (fit.MissionProfile is not null)
                top["SelectedProfile"] = JsonSerializer.SerializeToNode(fit.MissionProfile, WriteOptions);
            // Families are written in this fixed order, each under its canonical name, which
            // FromJson maps straight back to the same list.
            var comps = new JsonObject();
            AddFamily(comps, "Resistor", fit.Resistors);
            AddFamily(comps, "Capacitor", fit.Capacitors);
            AddFamily(comps, "Diode", fit.Diodes);
            AddFamily(comps, "Inductor", fit.Inductors);
            AddFamily(comps, "Transistor", fit.Transistors);
            AddFamily(comps, "Optocoupler", fit.Optocouplers);
            AddFamily(comps, "Optoelectronics", fit.Optoelectronics);
            AddFamily(comps, "IntegratedCircuit", fit.IntegratedCircuits);
            AddFamily(comps, "SwitchKeyboard", fit.SwitchesKeyboards);
            AddFamily(comps, "Connector", fit.Connectors);
            AddFamily(comps, "Relay", fit.Relays);
            AddFamily(comps, "Protection", fit.Protections);
            AddFamily(comps, "Converter", fit.Converters);
            AddFamily(comps, "Display", fit.Displays);
            AddFamily(comps, "DiskDrive", fit.DiskDrives);
            AddFamily(comps, "MicrowavePiezoelectric", fit.MicrowavePiezoelectrics);
            AddFamily(comps, "Pcb", fit.Pcbs);
            AddFamily(comps, "Lamp", fit.Lamps);
            AddFamily(comps, "Generic", fit.Generic);
            if (comps.Count > 0) top["Components"] = comps;
        }
        var root = new JsonObject { ["IEC62380"] = top };
        // A fresh options object sets the indentation of the final text.
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = indented, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals });
    }
    /// <summary>
    /// Each item becomes an object with the family name under type and the serialized model under
    /// fields; a null or empty list adds no key.
    /// </summary>
    static void AddFamily<T>(JsonObject comps, string typeName, IList<T>? list)
    {
        if (list is null || list.Count == 0) return;
        var arr = new JsonArray();
        foreach (var item in list)
            arr.Add(new JsonObject { ["type"] = typeName, ["fields"] = JsonSerializer.SerializeToNode(item, WriteOptions) });
        comps[typeName] = arr;
    }
    /// <summary>
    /// The top-level IEC62380 object is required. MissionProfiles, SelectedProfile and Components
    /// are optional and are skipped when absent or of the wrong JSON kind. The returned project
    /// carries only IEC 62380 data.
    /// </summary>
    public static SfitProject FromJson(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (!root.TryGetProperty("IEC62380", out var fitEl) || fitEl.ValueKind != JsonValueKind.Object)
            throw new JsonException("Expected a top-level \"IEC62380\" object.");
        var fit = new IEC62380_DataModel();
        if (fitEl.TryGetProperty("MissionProfiles", out var profs) && profs.ValueKind == JsonValueKind.Array)
            fit.MissionProfiles = profs.EnumerateArray().Select(ParseProfile).ToList();
        if (fitEl.TryGetProperty("SelectedProfile", out var sel) && sel.ValueKind == JsonValueKind.Object)
            fit.MissionProfile = ParseProfile(sel);
        if (fitEl.TryGetProperty("Components", out var comps) && comps.ValueKind == JsonValueKind.Object)
            foreach (var group in comps.EnumerateObject())
                AssignComponents(fit, group.Name, group.Value);
        return new SfitProject(new AppDataModel { Iec62380Data = fit });
    }
    /// <summary>
    /// Either step can be turned off; when both run, designators are translated before the
    /// recompute.
    /// </summary>
    public static SfitProject BuildProject(string json, bool translateDesignators = true, bool recompute = true)
    {
        var project = FromJson(json);
        if (translateDesignators) project.TranslateDesignators();
        if (recompute) project.RecomputeFit();
        return project;
    }
    static IEC62380_MissionProfileModel ParseProfile(JsonElement el) =>
        JsonSerializer.Deserialize<IEC62380_MissionProfileModel>(el, Options) ?? throw new JsonException("Invalid mission profile object.");
    static List<T> ParseList<T>(JsonElement array)
    {
        var list = new List<T>();
        // A group whose value is not an array yields an empty list, which adds nothing to that family.
        if (array.ValueKind != JsonValueKind.Array) return list;
        foreach (var item in array.EnumerateArray())
        {
            // An item may wrap its model in fields, as ToJson writes it, or be the model itself.
            // Any type property on the item is ignored, because the group name alone decides the
            // family.
            var fields = item.TryGetProperty("fields", out var f) ? f : item;
            var model = JsonSerializer.Deserialize<T>(fields, Options);
            // A deserialized null is dropped rather than stored.
            if (model is not null) list.Add(model);
        }
        return list;
    }
    static void AssignComponents(IEC62380_DataModel d, string rawType, JsonElement arr)
    {
        // Aliases fold names such as Fuse, MOV or TVS into Protection, so several groups can feed
        // one family.
        string type = TypeAliases.TryGetValue(rawType, out var a) ? a : rawType;
        switch (type)
        {
            case "Resistor": d.Resistors = Merge(d.Resistors, ParseList<IEC62380_ResistorModel>(arr)); break;
            case "Capacitor": d.Capacitors = Merge(d.Capacitors, ParseList<IEC62380_CapacitorModel>(arr)); break;
            case "Diode": d.Diodes = Merge(d.Diodes, ParseList<IEC62380_DiodeModel>(arr)); break;
            case "Inductor": d.Inductors = Merge(d.Inductors, ParseList<IEC62380_InductorModel>(arr)); break;
            case "Transistor": d.Transistors = Merge(d.Transistors, ParseList<IEC62380_TransistorModel>(arr)); break;
            case "Optocoupler": d.Optocouplers = Merge(d.Optocouplers, ParseList<IEC62380_OptocouplerModel>(arr)); break;
            case "Optoelectronics": d.Optoelectronics = Merge(d.Optoelectronics, ParseList<IEC62380_OptoelectronicsModel>(arr)); break;
            case "IntegratedCircuit": d.IntegratedCircuits = Merge(d.IntegratedCircuits, ParseList<IEC62380_IntegratedCircuitModel>(arr)); break;
            case "SwitchKeyboard": d.SwitchesKeyboards = Merge(d.SwitchesKeyboards, ParseList<IEC62380_SwitchAndKeyboardModel>(arr)); break;
            case "Connector": d.Connectors = Merge(d.Connectors, ParseList<IEC62380_ConnectorModel>(arr)); break;
            case "Relay": d.Relays = Merge(d.Relays, ParseList<IEC62380_RelayModel>(arr)); break;
            case "Protection": d.Protections = Merge(d.Protections, ParseList<IEC62380_ProtectionModel>(arr)); break;
            case "Converter": d.Converters = Merge(d.Converters, ParseList<IEC62380_ConverterModel>(arr)); break;
            case "Display": d.Displays = Merge(d.Displays, ParseList<IEC62380_DisplayModel>(arr)); break;
            case "DiskDrive": d.DiskDrives = Merge(d.DiskDrives, ParseList<IEC62380_DiskDriveModel>(arr)); break;
            case "MicrowavePiezoelectric": d.MicrowavePiezoelectrics = Merge(d.MicrowavePiezoelectrics, ParseList<IEC62380_MicrowavePiezoelectricModel>(arr)); break;
            case "Pcb": d.Pcbs = Merge(d.Pcbs, ParseList<IEC62380_PcbModel>(arr)); break;
            case "Lamp": d.Lamps = Merge(d.Lamps, ParseList<IEC62380_LampModel>(arr)); break;
            case "Generic": d.Generic = Merge(d.Generic, ParseList<IEC62380_GenericModel>(arr)); break;
            default: throw new JsonException(
                $"Unknown component type \"{rawType}\". Use one of: {string.Join(", ", CanonicalTypes)} " +
                "(e.g. classify fuses/PTCs/varistors/TVS as \"Protection\", ferrite beads as \"Inductor\", crystals/oscillators as \"MicrowavePiezoelectric\").");
        }
    }
    /// <summary>
    /// Earlier items keep their place at the front: groups Fuse [a] then Protection [b] yield
    /// Protections [a, b].
    /// </summary>
    static List<T> Merge<T>(IList<T>? existing, List<T> added)
    {
        if (existing is not null) added.InsertRange(0, existing);
        return added;
    }
}
