using System.Globalization;

using PelteRa.Assessment.Parsers.Netlist;

namespace PelteRa.Assessment.Parsers.Schematic;

/// <summary>
/// KiCad .kicad_sch - the whole schematic in one
/// S-expression: every placed symbol carries its own property table.
///
/// Every property KiCad printed is preserved; the
/// component's identity is the (reference ...) entry on its instance
/// block, with the flat Reference property as a fallback.
/// </summary>
public static class KiCadSchematicParser
{
    public static ParsedDesign Parse(string text, string sourceFile)
    {
        var design = new ParsedDesign { SourceFormat = "kicad_sch", SourceFile = sourceFile };

        System.Collections.Generic.List<string> tokens = SExpr.Tokenise(text);
        if (tokens.Count == 0)
            throw new System.FormatException("KiCad schematic: empty file");

        SList root = SExpr.Parse(tokens) as SList
                     ?? throw new System.FormatException("KiCad schematic: root form is not (kicad_sch ...)");
        if (!root.IsTagged("kicad_sch"))
            throw new System.FormatException("KiCad schematic: root form is not (kicad_sch ...)");

        foreach (SList symbol in root.FindAll("symbol"))
        {
            ParsedComponent? comp = ParseSymbol(symbol, design);
            if (comp != null)
                design.Components.Add(comp);
        }

        try
        {
            ExtractNets(root, design);
            design.Reconcile();
        }
        catch (System.Exception ex)
        {
            // Net reconstruction is best-effort: components remain usable
            // even if connectivity extraction fails on an unusual file.
            design.Warnings.Add($"net reconstruction skipped: {ex.Message}");
        }

        return design;
    }

    // -- connectivity -------------------------------------------------

    /// <summary>
    /// Nets are recovered geometrically, the KiCad way: wires are
    /// points, a point is in a net if a wire or junction puts it there,
    /// and a symbol pin joins that net when its world-transformed
    /// endpoint lands exactly on such a point. A (power ...) lib symbol
    /// is a global net itself: its value is the net name no matter
    /// where it is placed.
    /// </summary>
    private static void ExtractNets(SList root, ParsedDesign design)
    {
        Dictionary<string, LibSym> library = ParseLibSymbols(root);
        var b = new SchematicNetBuilder();

        foreach (SList wire in root.FindAll("wire"))
        {
            // Consecutive points of a wire are chained into segments.
            SList? pts = wire.Find("pts");
            if (pts == null)
                continue;
            var list = new List<(long X, long Y)>();
            foreach (SList xy in pts.FindAll("xy"))
                list.Add((K(D(xy.Items.ElementAtOrDefault(1))),
                          K(D(xy.Items.ElementAtOrDefault(2)))));
            b.AddWire(list);
        }

        foreach (SList junction in root.FindAll("junction"))
        {
            (double X, double Y, _) = At(junction);
            b.AddJunction(K(X), K(Y));
        }

        foreach (SList symbol in root.FindAll("symbol"))
        {
            string libId = symbol.KvAtom("lib_id") ?? string.Empty;
            string libName = symbol.KvAtom("lib_name") ?? libId;
            if (!library.TryGetValue(libName, out LibSym? ls))
                continue;

            (double X, double Y, double Rot) = At(symbol);
            string mirror = symbol.KvAtom("mirror") ?? string.Empty;
            int unit = int.TryParse(symbol.KvAtom("unit"), out int u) ? u : 1;
            string? reference = ResolveInstanceReference(symbol)
                                ?? GetProperty(symbol, "Reference");
            bool isPower = ls.IsPower
                           || libId.StartsWith("power:", StringComparison.OrdinalIgnoreCase)
                           || (reference?.StartsWith("#") ?? false);
            string nameText = GetProperty(symbol, "Value") ?? string.Empty;

            foreach ((string Number, double PX, double PY, int PinUnit) in ls.Pins)
            {
                if (PinUnit != 0 && PinUnit != unit)
                    continue;
                (long sx, long sy) = WorldPin(PX, PY, X, Y, Rot, mirror);
                if (isPower)
                {
                    b.AddName(nameText, priority: 3, sx, sy);
                }
                else if (!string.IsNullOrEmpty(reference))
                {
                    b.AddPin(reference!, Number, pinName: null, sx, sy);
                }
            }
        }

        // Local labels rank below global labels; power symbols rank
        // above both.
        foreach (SList label in root.FindAll("label"))
        {
            (double X, double Y, _) = At(label);
            b.AddName(SExpr.Str(label.Items.ElementAtOrDefault(1)) ?? string.Empty,
                      priority: 1, K(X), K(Y));
        }
        foreach (SList glabel in root.FindAll("global_label"))
        {
            (double X, double Y, _) = At(glabel);
            b.AddName(SExpr.Str(glabel.Items.ElementAtOrDefault(1)) ?? string.Empty,
                      priority: 2, K(X), K(Y));
        }

        b.Build(design);
    }

    private sealed class LibSym
    {
        public bool IsPower;
        public readonly System.Collections.Generic.List<(string Number, double X, double Y, int Unit)> Pins = new();
    }

    private static Dictionary<string, LibSym> ParseLibSymbols(SList root)
    {
        var lib = new Dictionary<string, LibSym>(StringComparer.Ordinal);
        SList? section = root.Find("lib_symbols");
        if (section == null) return lib;
        foreach (SList sym in section.FindAll("symbol"))
        {
            string name = SExpr.Str(sym.Items.ElementAtOrDefault(1)) ?? string.Empty;
            if (name.Length == 0) continue;
            var ls = new LibSym { IsPower = sym.Items.OfType<SList>().Any(c => c.IsTagged("power")) };
            CollectPins(sym, 0, ls);
            foreach (SList unit in sym.FindAll("symbol"))  // sub-units (_0_1 style)
                CollectPins(unit, UnitFromName(SExpr.Str(unit.Items.ElementAtOrDefault(1))), ls);
            lib[name] = ls;
        }
        return lib;
    }

    private static void CollectPins(SList container, int unit, LibSym ls)
    {
        foreach (SList pin in container.FindAll("pin"))
        {
            (double X, double Y, _) = At(pin);
            string number = pin.Find("number") is { Items.Count: >= 2 } num
                             ? (SExpr.Str(num.Items[1]) ?? string.Empty)
                             : string.Empty;
            ls.Pins.Add((number, X, Y, unit));
        }
    }

    /// <summary>"R_1_1": the last _N_M suffix names the unit.</summary>
    private static int UnitFromName(string? name)
    {
        if (string.IsNullOrEmpty(name)) return 0;
        string[] parts = name.Split('_');
        return parts.Length >= 3 && int.TryParse(parts[^2], out int u) ? u : 0;
    }

    /// <summary>KiCad symbol transform: rotate -> mirror -> translate; Y flips.</summary>
    private static (long X, long Y) WorldPin(double px, double py, double sx, double sy,
                                              double srot, string mirror)
    {
        double lx = px, ly = -py;
        double rx, ry;
        double r = ((srot % 360) + 360) % 360;
        if (r == 0) { rx = lx; ry = ly; }
        else if (r == 90) { rx = ly; ry = -lx; }
        else if (r == 180) { rx = -lx; ry = -ly; }
        else if (r == 270) { rx = -ly; ry = lx; }
        else
        {
            double rad = r * System.Math.PI / 180.0;
            rx = lx * System.Math.Cos(rad) + ly * System.Math.Sin(rad);
            ry = -lx * System.Math.Sin(rad) + ly * System.Math.Cos(rad);
        }
        if (mirror == "x") ry = -ry;          // mirror about X axis -> flip Y
        else if (mirror == "y") rx = -rx;
        return (K(sx + rx), K(sy + ry));
    }

    private static (double X, double Y, double Rot) At(SList node)
    {
        SList? at = node.Find("at");
        if (at == null) return (0, 0, 0);
        return (D(at.Items.ElementAtOrDefault(1)),
                D(at.Items.ElementAtOrDefault(2)),
                D(at.Items.ElementAtOrDefault(3)));
    }

    private static double D(SNode? n)
        => double.TryParse(SExpr.Str(n),
                NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
           ? v : 0;

    /// <summary>Coordinates are exact micron-grids; quantise for robust matching.</summary>
    private static long K(double v) => (long)System.Math.Round(v * 1000.0,
        MidpointRounding.AwayFromZero);

    private static ParsedComponent? ParseSymbol(SList symbol, ParsedDesign design)
    {
        // Symbols excluded from the BOM are skipped.
        if (FlagIsNo(symbol, "in_bom"))
            return null;

        string libId = symbol.KvAtom("lib_id") ?? string.Empty;

        // The designator lives on the (instances (project ...
        // (reference ...) block. KiCad's flat
        // (property "Reference" ...) entry is only a fallback for
        // schematics that lack instance blocks.
        string? designator = ResolveInstanceReference(symbol)
                             ?? GetProperty(symbol, "Reference");
        if (string.IsNullOrEmpty(designator))
            return null;

        // Power symbols (#PWR, VDD...) are nets, not toleranced
        // parts: they carry the power: library prefix or a
        // designator starting with '#'.
        if (libId.StartsWith("power:", StringComparison.OrdinalIgnoreCase)
            || designator.StartsWith("#"))
            return null;

        ParsedComponent comp = new()
        {
            Designator = designator,
            Value = GetProperty(symbol, "Value"),
            Footprint = GetProperty(symbol, "Footprint"),
            LibraryReference = string.IsNullOrEmpty(libId) ? null : libId,
        };

        foreach (SList prop in symbol.FindAll("property"))
        {
            // (property "Name" "Value" (at ...) (effects ...))
            if (prop.Items.Count < 3)
                continue;
            string? pName = SExpr.Str(prop.Items[1]);
            string? pValue = SExpr.Str(prop.Items[2]);
            if (string.IsNullOrEmpty(pName))
                continue;
            comp.Properties["property:" + pName] = pValue;
            Promote(comp, pName, pValue);
        }

        return comp;
    }

    private static void Promote(ParsedComponent comp,
                                 string name,
                                 string? value)
    {
        if (string.IsNullOrEmpty(value))
            return;

        switch (name.ToLowerInvariant())
        {
            case "manufacturer":
            case "mfg":
            case "mfr":
                comp.Manufacturer ??= value;
                break;
            case "mpn":
            case "manufacturer part number":
            case "manufacturer_pn":
            case "manufacturerpartnumber":
                comp.Mpn ??= value;
                break;
            case "description":
                comp.Description ??= value;
                break;
        }
    }

    private static string? GetProperty(SList symbol, string name)
    {
        // Properties on the lib symbol instance are flat:
        //   (property "Reference" "R1" (at ...) (effects ...))
        foreach (SList prop in symbol.FindAll("property"))
        {
            if (prop.Items.Count >= 3
                && SExpr.Str(prop.Items[1]) == name)
            {
                return SExpr.Str(prop.Items[2]);
            }
        }
        return null;
    }

    /// <summary>
    /// Find the (reference ...) inside the (instances ... (project
    /// ... (path ... (reference ...)))) block. The first non-empty
    /// reference found in document order wins. If the symbol has no
    /// instance block, return null and let the caller fall back to
    /// the flat Reference property.
    /// </summary>
    private static string? ResolveInstanceReference(SList symbol)
    {
        SList? instances = symbol.Find("instances");
        return instances is null ? null : FindFirstReference(instances);
    }

    private static string? FindFirstReference(SList node)
    {
        foreach (SList sub in node.Items.OfType<SList>())
        {
            if (sub.IsTagged("reference") && sub.Items.Count >= 2)
            {
                string? v = SExpr.Str(sub.Items[1]);
                if (!string.IsNullOrEmpty(v))
                    return v;
            }
            string? rec = FindFirstReference(sub);
            if (rec is not null)
                return rec;
        }
        return null;
    }


    private static bool FlagIsNo(SList symbol, string flag)
    {
        SList? node = symbol.Find(flag);
        if (node == null || node.Items.Count < 2)
            return false;
        string v = (SExpr.Str(node.Items[1]) ?? string.Empty).ToLowerInvariant();
        return v == "no" || v == "false";
    }
}
