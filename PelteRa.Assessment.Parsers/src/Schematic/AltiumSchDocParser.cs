using System.Text;
using PelteRa.Assessment.Parsers.Schematic.Ole;

namespace PelteRa.Assessment.Parsers.Schematic;

/// <summary>
/// Executed Altium Designer <c>.SchDoc</c> parser. An SchDoc is an OLE2
/// compound file whose <c>FileHeader</c> stream is a sequence of records,
/// each a little-endian <c>uint32</c> length followed by a
/// <c>|KEY=VALUE|KEY=VALUE</c> text body. Designator, parameter and
/// implementation records are attached to the component record their
/// OwnerIndex names; pins additionally require their OwnerPartId to match
/// the instance's CurrentPartId.
///
/// Net reconstruction composes electrically-connected pin names and
/// designators-with-pin identifiers; see ExtractNets notes below.
/// </summary>
public static class AltiumSchDocParser
{
    // Schematic coordinates: integer part scaled by 100000 plus the
    // matching "_frac" part.
    private const long CoordScale = 100000;

    public static ParsedDesign ParseFile(string path) =>
        Parse(File.ReadAllBytes(path), path);

    public static ParsedDesign Parse(byte[] data, string sourceFile)
    {
        var design = new ParsedDesign { SourceFormat = "altium", SourceFile = sourceFile };

        var cf = new CompoundFile(data);
        var stream = cf.GetStream("FileHeader");
        // Without FileHeader there is nothing to parse, so this is a hard error instead of an
        // empty design.
        if (stream == null)
        {
            throw new FormatException("Altium SchDoc: no FileHeader stream");
        }

        var records = SplitRecords(stream);
        var comps = new Dictionary<int, ParsedComponent>(); // ownerindex → component
        var currentPart = new Dictionary<int, int>();       // ownerindex → CurrentPartId

        // Component-place records (1) become instances. Records of type 44
        // are relays: a record owned by one of them is attributed to the
        // record that the relay's own OwnerIndex names.
        var ownerAlias = new Dictionary<int, int>();
        // A first pass registers every owner before attaching anything, so children attach
        // correctly even when they come before their owner.
        for (int i = 0; i < records.Count; i++)
        {
            var d = records[i];
            switch (Get(d, "record"))
            {
                case "1":
                    // The designator starts empty and is filled from a type 34 record. Components
                    // that never get one are dropped later.
                    comps[i] = new ParsedComponent
                    {
                        Designator = string.Empty,
                        LibraryReference = NullIfEmpty(GetAny(d, "designitemid", "libreference")),
                        PartType = NullIfEmpty(Get(d, "libreference")),
                        Description = NullIfEmpty(Get(d, "componentdescription")),
                        Library = NullIfEmpty(Get(d, "sourcelibraryname")),
                    };
                    // CurrentPartId defaults to 1, the same default pins use for OwnerPartId.
                    currentPart[i] = ParseInt(Get(d, "currentpartid"), 1);
                    break;

                case "44":
                    ownerAlias[i] = ParseInt(Get(d, "ownerindex"), -1);
                    break;
            }
        }

        for (int i = 0; i < records.Count; i++)
        {
            var d = records[i];
            string rec = Get(d, "record");
            int owner = ParseInt(Get(d, "ownerindex"), -1);
            // Only a single relay hop is followed; a relay pointing at another relay is not
            // resolved further.
            if (!comps.ContainsKey(owner) && ownerAlias.TryGetValue(owner, out int aliasTarget))
            {
                owner = aliasTarget;
            }

            if (!comps.TryGetValue(owner, out var comp))
            {
                continue;
            }

            switch (rec)
            {
                case "34": // designator: Text carries the refdes
                    comp.Designator = Get(d, "text");
                    break;

                case "41": // parameter: Name → Text, promoted into the part profile
                    string pname = Get(d, "name");
                    if (pname.Length == 0)
                    {
                        break;
                    }

                    string pval = Get(d, "text");
                    // The raw parameter is always kept, even when it is not promoted or is the '*'
                    // marker.
                    comp.Properties["parameter:" + pname] = pval;
                    PromoteParameter(comp, pname, pval);
                    break;

                case "45": // implementation-list item; the PCB model is its description
                    // Only the current PCBLIB model counts, and the first
                    // one found wins.
                    if (Get(d, "modeltype") != "PCBLIB"
                        || Get(d, "iscurrent") != "T"
                        || !string.IsNullOrEmpty(comp.Footprint))
                    {
                        break;
                    }

                    comp.Footprint = NullIfEmpty(Get(d, "modelname"));
                    break;
            }
        }

        foreach (var comp in comps.Values)
        {
            if (!string.IsNullOrEmpty(comp.Designator))
            {
                design.Components.Add(comp);
            }
        }

        // Components survive a failure here; only the nets are given up, and a warning is
        // recorded.
        try
        {
            ExtractNets(records, comps, currentPart, design);
            design.Reconcile();
        }
        catch (Exception ex)
        {
            design.Warnings.Add("net reconstruction skipped: " + ex.Message);
        }

        return design;
    }

    // Electrical reconstruction: wires, junctions, net labels, power ports
    // and ports, with pin endpoints from pin records. Pin endpoint =
    // Location + unit_dir × PinLength (dir: 1,0 → 0,1 → −1,0 → 0,−1),
    // wire waypoints x<n>/y<n> for n=1..LocationCount, junctions at
    // Location, pins count only for the owner's current part.
    private static readonly (int Dx, int Dy)[] PinDir = { (1, 0), (0, 1), (-1, 0), (0, -1) };

    private static long Coord(Dictionary<string, string> d, string key) =>
        ParseLong(Get(d, key), 0L) * CoordScale + ParseLong(Get(d, key + "_frac"), 0L);

    private static void ExtractNets(
        List<Dictionary<string, string>> records,
        Dictionary<int, ParsedComponent> compByIdx,
        Dictionary<int, int> partIdByIdx,
        ParsedDesign design)
    {
        var nb = new SchematicNetBuilder();

        void Marker(string rec, string textKey, int priority)
        {
            foreach (var d in records)
            {
                if (Get(d, "record") == rec)
                {
                    nb.AddName(Get(d, textKey), priority,
                        Coord(d, "location.x"), Coord(d, "location.y"));
                }
            }
        }

        foreach (var d in records)
        {
            if (Get(d, "record") != "27")
            {
                continue;
            }

            // Points are x1..xN; missing coordinates default to 0.
            int n = ParseInt(Get(d, "locationcount"), 0);
            var pts = new List<(long, long)>();
            for (int k = 1; k <= n; k++)
            {
                pts.Add((Coord(d, "x" + k), Coord(d, "y" + k)));
            }

            nb.AddWire(pts);
        }

        foreach (var d in records)
        {
            if (Get(d, "record") == "29")
            {
                nb.AddJunction(Coord(d, "location.x"), Coord(d, "location.y"));
            }
        }

        foreach (var d in records)
        {
            if (Get(d, "record") != "2")
            {
                continue;
            }

            int owner = ParseInt(Get(d, "ownerindex"), -1);
            if (!compByIdx.TryGetValue(owner, out var comp) || string.IsNullOrEmpty(comp.Designator))
            {
                // Pins resolve their owner directly, without the relay aliasing used for
                // parameters.
                continue; // non-instance owner, or owner skipped (fail closed)
            }

            int part = partIdByIdx.TryGetValue(owner, out var cp) ? cp : 1;
            if (ParseInt(Get(d, "ownerpartid"), 1) != part)
            {
                continue; // pin of another part of the symbol
            }

            long x = Coord(d, "location.x");
            long y = Coord(d, "location.y");
            long len = Coord(d, "pinlength");
            // Only the low two bits choose the direction, so the index is always within range
            // 0..3.
            var (dx, dy) = PinDir[ParseInt(Get(d, "pinconglomerate"), 0) & 3];
            string pname = Get(d, "name");
            // The endpoint is the far end of the pin, e.g. location (0,0), direction 2 and length
            // 10 gives (-10,0).
            nb.AddPin(comp.Designator, Get(d, "designator"),
                pname.Length > 0 ? pname : null,
                x + dx * len, y + dy * len);
        }

        // Name priority: power port > net label > port (weakest)
        Marker("17", "text", 3); // power port name
        Marker("25", "text", 2); // net label
        Marker("18", "name", 1); // port
        nb.Build(design);
    }

    private static long ParseLong(string s, long fallback) =>
        long.TryParse(s, out var v) ? v : fallback;

    /// <summary>
    /// Promotes a well-known parameter into the typed part profile.
    /// "Comment" and "Value" both promote to Value; '*' is the Altium
    /// unset marker. An already-set field is kept.
    /// </summary>
    private static void PromoteParameter(ParsedComponent comp, string name, string value)
    {
        if (string.IsNullOrEmpty(value) || value == "*")
        {
            return;
        }

        switch (name.ToLowerInvariant())
        {
            case "comment":
            case "value":
                // ??= means that, between Comment and Value, whichever record comes first sets the
                // value.
                comp.Value ??= value;
                break;
            case "manufacturer":
            case "mfg":
            case "mfr":
                comp.Manufacturer ??= value;
                break;
            case "mpn":
            case "manufacturer part number":
            case "manufacturer_part_number":
            case "manufacturerpartnumber":
            case "manufacturer reference":
            case "supplier part number 1":
            case "manufacturer ref":
            case "supplier part number":
                comp.Mpn ??= value;
                break;
            case "description":
                comp.Description ??= value;
                break;
        }
    }

    /// <summary>
    /// Records: <c>uint32 length</c>(excl.) + bytes where they start
    /// <c>|KEY=VALUE|KEY=VALUE</c> (often NUL-padded). First record is the
    /// document header and is skipped.
    /// </summary>
    private static List<Dictionary<string, string>> SplitRecords(byte[] stream)
    {
        var list = new List<Dictionary<string, string>>();
        int pos = 0;
        bool first = true;

        while (pos + 4 <= stream.Length)
        {
            // The length is read little-endian on little-endian hosts. An overlong length is
            // clamped to the bytes left, and the loop ends once fewer than 4 bytes remain.
            uint len = BitConverter.ToUInt32(stream, pos);
            pos += 4;
            if (len > stream.Length - pos)
            {
                len = (uint)(stream.Length - pos);
            }

            // Latin1 maps each byte to one char, so decoding cannot fail.
            string body = Encoding.Latin1.GetString(stream, pos, (int)len);
            pos += (int)len;

            if (first)
            {
                first = false;
                continue; // |HEADER=... document header
            }

            list.Add(Kv(body));
        }

        return list;
    }

    private static Dictionary<string, string> Kv(string body)
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        // Pad characters and the outer bars are trimmed so that the split yields no empty leading
        // or trailing pair.
        body = body.Trim('\0').Trim('|');
        foreach (var pair in body.Split('|'))
        {
            if (pair.Length == 0)
            {
                continue;
            }

            int eq = pair.IndexOf('=');
            if (eq < 0)
            {
                // A key with no '=' is taken as a true flag.
                d[pair.ToLowerInvariant()] = "T";
            }
            else
            {
                // Keys are lower-cased so lookups are case-insensitive; values are split at the
                // first '=', so later '=' characters stay in the value.
                d[pair[..eq].ToLowerInvariant()] = pair[(eq + 1)..];
            }
        }

        return d;
    }

    private static string Get(Dictionary<string, string> d, string key) =>
        d.TryGetValue(key, out var v) ? v : string.Empty;

    private static string GetAny(Dictionary<string, string> d, params string[] keys)
    {
        foreach (var k in keys)
        {
            if (d.TryGetValue(k, out var v) && v.Length > 0)
            {
                return v;
            }
        }

        return string.Empty;
    }

    private static string? NullIfEmpty(string s) =>
        string.IsNullOrWhiteSpace(s) ? null : s;

    private static int ParseInt(string s, int fallback) =>
        int.TryParse(s, out var v) ? v : fallback;
}
