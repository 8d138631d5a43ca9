/*
 * Maps a component's designator, value and description text to an IEC 62380 family name plus a few
 * default field values, with no shared state. Classify dispatches on the designator's leading
 * letters; most family helpers then search the lowercased value-and-description text for keywords,
 * and every path builds its result through Fields. Keyword order inside each helper decides ties,
 * so moving a test changes which type wins. Every integrated circuit classified here gets a TypeId
 * of 23 or more, so the IntegratedCircuit adapter always sends it to its MOS standard branch after
 * subtracting 23.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace PelteRa.Assessment.Core.Fit;

/// <summary>
/// A normalized BOM/netlist record resolved to an IEC 62380 model family plus a sparse
/// field dictionary (member-path overrides only — Fit.TranslateOverrides splices them into
/// the decoded field order and defaults the rest).
/// </summary>
public sealed record ClassifiedComponent(
    string Family,
    IReadOnlyDictionary<string, double> Fields)
{
    /// <summary>
    /// Family types only expose TypeId via Fields; selection in packs is keyed on the model
    /// type id. 0 when the family has no TypeId override path.
    /// </summary>
    public int TypeId => Fields.TryGetValue("TypeId", out var v) ? (int)v : 0;
}

/// <summary>
/// Deterministic designator/value/description → IEC-62380 family classification. Pure,
/// offline, crypto-free — the same rules every front-end runs. Families whose calculators
/// require substrate text data (PCB processing extents, 2880-style only) classify to null and surface as skipped rows rather than
/// guessing. Unmatched designators return null.
/// </summary>
public static class Iec62380Heuristics
{
    public static ClassifiedComponent? Classify(string designator, string value, string description)
    {
        // Only the leading run of letters counts: "R12" gives "R", "LED3" gives "LED", "U1A" gives
        // "U"; a designator starting with a digit yields an empty prefix and falls to the default
        // null.
        string prefix = new string((designator ?? string.Empty).TakeWhile(char.IsLetter).ToArray()).ToUpperInvariant();
        // Value and description are joined with a space and lowercased, so all keyword tests below
        // are case-insensitive, e.g. "10uF X7R" and "Ceramic" become "10uf x7r ceramic".
        string ctx = ((value ?? string.Empty) + " " + (description ?? string.Empty)).ToLowerInvariant();
        switch (prefix)
        {
            case "R": return Resistor(ctx);
            case "RN":
            // These prefixes force the SMD resistor type 5 whatever the text says.
            case "RA": return Resistor(ctx, smd: true);

            case "CAP":
            // The raw description is passed as well because Volts searches it for an explicit
            // "Voltage = n" before falling back to the lowercased text.
            case "C": return Capacitor(ctx, description);

            case "FB":
            case "FL":
            case "L":
                return Fields("Inductor", ("TypeId", 0), ("PowerLoss", 0.01), ("RadiantSurface", 1));
            case "TR":
            case "T":
                return Fields("Inductor", ("TypeId", 4), ("PowerLoss", 0.05), ("RadiantSurface", 2));

            case "CR":
            case "LED":
            // The prefix is passed so an LED designator yields type 0 even when the text never
            // mentions "led".
            case "D": return Diode(ctx, prefix);

            case "Q": return Transistor(ctx);

            case "IC":
            case "A":
            case "U": return Ic(ctx);

            case "CN":
            case "CON":
            case "J":
            case "P":
            case "X":
                // The contact count comes from the text (default 2); the currents are fixed
                // defaults.
                return Fields("Connector", ("TypeId", 0), ("MaterialId", 2), ("Contacts", ContactsFrom(ctx)),
                    ("RatedCurrent", 1), ("OperatingCurrent", 0.5));

            case "F":
                return Fields("Protection", ("TypeId", 6), ("EnvironmentId", 0));
            case "RT":
            case "TH":
                return Fields("Protection", ("TypeId", 4), ("EnvironmentId", 0));
            case "VR":
            case "RV":
            case "MOV":
            case "VDR":
                return Fields("Protection", ("TypeId", 5), ("EnvironmentId", 0));

            case "X1":
            case "XTAL":
            case "Y":
                return Fields("MicrowavePiezoelectric", ("TypeId", 3));

            case "SW":
            case "BTN":
            case "KEY":
            case "S":
                return Fields("SwitchKeyboard", ("TypeId", 1), ("Type2Id", 1), ("Contacts", 2));

            case "RLY":
            case "K":
                return Fields("Relay", ("TypeId", 4), ("ActiveContacts", 2), ("InverseContacts", 0),
                    ("CycleRate", 1), ("EnclosureId", 0), ("PollutionId", 0), ("CurrentTypeId", 1));

            default: return null;
        }
    }

    private static ClassifiedComponent Resistor(string ctx, bool smd = false)
    {
        // 1→carbon film (type 1), 3→wirewound (3), 4→power wirewound (4),
        // 5→SMD thick/thin film (SMD=5), 6→potentiometer (6), 7→NTC thermistor (7).
        int typeId = smd ? 5
            : ctx.Contains("wirewound") ? (ctx.Contains("power") ? 4 : 3)
            : ctx.Contains("carbon") ? 1
            : ctx.Contains("potentiom") || ctx.Contains("trimmer") ? 6
            : ctx.Contains("ntc") || ctx.Contains("thermistor") ? 7
            : 5;
        // Rated power follows the package code in the text and operating power is half of it, e.g.
        // "0805" gives rated 0.125 and operating 0.0625; with no known code rated is 0.1.
        double rated = ctx.Contains("1206") ? 0.25 : ctx.Contains("0805") ? 0.125 : ctx.Contains("2512") ? 1.0 : 0.1;
        return Fields("Resistor", ("TypeId", typeId), ("OperatingPower", rated * 0.5), ("RatedPower", rated), ("MaxTemp", 70));
    }

    private static ClassifiedComponent Capacitor(string ctx, string description)
    {
        // Tantalum is tested first and polymer before electrolytic or aluminium, so "aluminium
        // polymer" becomes type 6; anything unmatched ends up as ceramic type 2.
        int type = ctx.Contains("tantal") ? 3
            : ctx.Contains("polymer") ? 6
            : ctx.Contains("electrolyt") || ctx.Contains("alumin") ? 4
            : ctx.Contains("c0g") || ctx.Contains("np0") ? 1
            : ctx.Contains("x7r") || ctx.Contains("x5r") || ctx.Contains("y5v") || ctx.Contains("ceramic") ? 2
            : 2;
        double peak = Volts(description, ctx);
        // Type 4 alone gets ripple fields, as fractions of the peak rating: peak 35 gives applied
        // peak 17.5, applied ripple 3.5 and rated ripple 7; other types leave ripple to the
        // decoded defaults.
        if (type == 4)
            return Fields("Capacitor", ("TypeId", type), ("AppliedPeakVoltage", peak * 0.5),
                ("RatedPeakVoltage", peak), ("AppliedRippleVoltage", peak * 0.1), ("RatedRippleVoltage", peak * 0.2));
        return Fields("Capacitor", ("TypeId", type), ("AppliedPeakVoltage", peak * 0.5), ("RatedPeakVoltage", peak));
    }

    private static ClassifiedComponent Diode(string ctx, string prefix)
    {
        // The LED test comes first, so a zener or TVS whose text also contains "led" still
        // classifies as type 0.
        int type = prefix == "LED" || ctx.Contains("led") ? 0
            : ctx.Contains("zener") ? 2
            : ctx.Contains("tvs") || ctx.Contains("suppress") ? 3
            : ctx.Contains("schottky") || ctx.Contains("rectif") ? 1
            : 0;
        return Fields("Diode", ("TypeId", type), ("UsageId", 4), ("EnvironmentId", 0), ("PackageId", 3),
            ("DissipatedPower", 0.1), ("ThermalResistance", 100));
    }

    private static ClassifiedComponent? Ic(string ctx)
    {
        int type, trans;
        // Linear and analog keywords are tested before all digital ones, so an "analog mux"
        // becomes type 24 (index 1 after the adapter subtracts 23) rather than the logic default.
        if (ctx.Contains("op-amp") || ctx.Contains("opamp") || ctx.Contains("comparator") || ctx.Contains("amplifier")
            || ctx.Contains("regulator") || ctx.Contains("ldo") || ctx.Contains("linear") || ctx.Contains("analog"))
        {
            type = 24; trans = 2000;
        }
        else if (ctx.Contains("fpga") || ctx.Contains("cpld")) { type = 23; trans = 5000000; }
        else if (ctx.Contains("mcu") || ctx.Contains("microcontroller") || ctx.Contains("processor") || ctx.Contains("dsp") || ctx.Contains("cpu")) { type = 23; trans = 1000000; }
        else if (ctx.Contains("flash")) { type = 33; trans = 50000000; }
        else if (ctx.Contains("eeprom")) { type = 34; trans = 1000000; }
        else if (ctx.Contains("dram") || ctx.Contains("sdram") || ctx.Contains("ddr")) { type = 27; trans = 50000000; }
        else if (ctx.Contains("sram")) { type = 28; trans = 5000000; }
        else if (ctx.Contains("logic") || ctx.Contains("gate") || ctx.Contains("buffer") || ctx.Contains("mux") || ctx.Contains("driver"))
        { type = 23; trans = 5000; }
        else { type = 23; trans = 100000; }
        return Fields("IntegratedCircuit", ("TypeId", type), ("ElectricalEnvironmentId", 0),
            ("PackageId", 15), ("PackageMaterialId", 0), ("TechnologyId", 0), ("CoolingId", 0), ("SubstrateId", 0),
            ("Pins", PinsFrom(ctx)), ("TransistorNumber", trans), ("Year", 2015), ("PowerDissipation", 0.2));
    }

    private static ClassifiedComponent Transistor(string ctx)
    {
        // "mosfet" already contains "fet"; GaAs splits both the FET and the non-FET case, and
        // anything else is type 0.
        int type = ctx.Contains("igbt") ? 3
            : ctx.Contains("mosfet") || ctx.Contains("fet") ? (ctx.Contains("gaas") ? 5 : 4)
            : ctx.Contains("gaas") ? 1 : 0;
        return Fields("Transistor", ("TypeId", type), ("PowerTypeId", 0), ("EnvironmentId", 0), ("PackageId", 3),
            ("MaxVds", 30), ("MinSpecVds", 60), ("MaxVgs", 10), ("MinSpecVgs", 20), ("DissipatedPower", 0.1), ("ThermalResistance", 100));
    }

    private static double Volts(string description, string ctx)
    {
        // Prefer an explicit "Voltage = 35" (volts) in the description, then a "<n>v" token
        // in the value/description text; never the designator.
        var m = System.Text.RegularExpressions.Regex.Match(description ?? string.Empty, @"Voltage\s*=\s*([\d.]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // This fallback runs only when the description has no "Voltage =" match; "10uf 35v" yields
        // 35, while "35 volts" does not match because \b must follow the v.
        if (!m.Success) m = System.Text.RegularExpressions.Regex.Match(ctx, @"(\d+(?:\.\d+)?)\s*v\b");
        // A match that fails to parse (for example a bare "." from the first pattern) or a value
        // of zero gives 50 without trying the other pattern.
        return m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && v > 0 ? v : 50;
    }

    // Bare " p " / " x " substrings falsely hit "2-position", "XL", "double…" — require a digit
    // right before the keyword, or the explicit pin/pos/contact wording.
    private static double PinsFrom(string ctx)
    {
        // Accepts "8pin", "14 pins" or "20p" as a whole word; "soic-8" alone has no keyword and
        // gives the default 16.
        var m = System.Text.RegularExpressions.Regex.Match(ctx, @"(\d+)\s*(?:pin|pins|p\b)");
        return m.Success && int.TryParse(m.Groups[1].Value, out int n) && n > 0 ? n : 16;
    }

    private static double ContactsFrom(string ctx)
    {
        // "4 pos" or "10 contacts" give 4 or 10; "4-way" does not match because only whitespace
        // may sit between the number and the keyword.
        var m = System.Text.RegularExpressions.Regex.Match(ctx, @"(\d+)\s*(?:pin|pos|way|contact)");
        return m.Success && int.TryParse(m.Groups[1].Value, out int n) && n > 0 ? n : 2;
    }

    private static ClassifiedComponent Fields(string family, params (string Key, double Value)[] kv)
    {
        // Keys are compared ordinally, so they are case-sensitive, and the indexer lets a repeated
        // key overwrite the earlier one instead of throwing.
        var d = new Dictionary<string, double>(kv.Length, StringComparer.Ordinal);
        foreach (var (k, v) in kv) d[k] = v;
        return new ClassifiedComponent(family, d);
    }
}
