using System;
using System.Collections.Generic;
using System.Linq;

namespace PelteRa.Assessment.Parsers.Netlist
{
    /// <summary>
    /// Protel / <b>Protel 2.0 ASCII netlist</b> reader.
    ///
    /// <para>Format rules:</para>
    /// <list type="bullet">
    ///   <item>Optional leading <c>PROTEL NETLIST</c> header line.</item>
    ///   <item>Component block: <c>[</c> followed by alternating key and value lines
    ///         (<c>DESIGNATOR</c>, <c>FOOTPRINT</c>, <c>PARTTYPE</c>, <c>DESCRIPTION</c>, …) and <c>]</c>.
    ///         A <c>*</c> line ends the block early. Unrecognised keys become component properties.</item>
    ///   <item>Net block: <c>(</c>, the net name, one node per line, <c>)</c>.</item>
    ///   <item>Node lines: <c>&lt;ref&gt;-&lt;pin&gt; [function] [electrical type]</c> — the reference is split
    ///         at its last hyphen; a trailing token such as <c>passive</c>, <c>input</c>, <c>output</c>, <c>io</c>,
    ///         <c>bidirectional</c>, <c>power</c>, <c>hiz</c>, <c>opencollector</c> or <c>openemitter</c>
    ///         is taken as the electrical type.</item>
    /// </list>
    /// </summary>
    public static class ProtelNetlistParser
    {
        public static ParsedDesign Parse(string text, string sourceFile)
        {
            var design = new ParsedDesign { SourceFormat = "protel2", SourceFile = sourceFile };

            var lines = text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            int i = 0;

            // Optional leading "PROTEL NETLIST" header line.
            string first = lines.Length > 0 ? lines[0].Trim() : "";
            // The header test ignores case and only looks at the first line; a missing header is a
            // warning, not an error.
            if (first.ToUpperInvariant().StartsWith("PROTEL NETLIST"))
                i = 1;
            else
                design.Warnings.Add("Missing 'PROTEL NETLIST' header; parsing anyway");

            while (true)
            {
                string t = NextNonBlank(lines, ref i);
                if (t == null) break;

                if (t == "[")
                {
                    ParsedComponent c = ParseComponentBlock(lines, ref i, design);
                    if (c != null) design.Components.Add(c);
                }
                else if (t == "(")
                {
                    ParsedNet n = ParseNetBlock(lines, ref i, design);
                    if (n != null) design.Nets.Add(n);
                }
                else
                {
                    design.Warnings.Add($"Unexpected top-level token: {t}");
                }
            }

            design.Reconcile();
            return design;
        }

        // Trailing electrical-type tokens recognised on node lines.
        private static readonly HashSet<string> ElectricalTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "passive", "input", "output", "io", "bidirectional", "power", "hiz", "opencollector", "openemitter",
        };

        // ── Component block ───────────────────────────────────────────────────
        private static ParsedComponent ParseComponentBlock(string[] lines, ref int i, ParsedDesign design)
        {
            var props = new Dictionary<string, string>(StringComparer.Ordinal);
            string pendingKey = null;

            while (i < lines.Length)
            {
                // Values keep leading whitespace here because the value line is stored untrimmed;
                // Pop and the property loop trim it later.
                string raw = lines[i++].TrimEnd();
                string line = raw.Trim();
                // A "*" line drops the rest of the block, keeping pairs read so far.
                if (line == "*") // skips the rest of the block
                {
                    while (i < lines.Length && lines[i].Trim() != "]") i++;
                    if (i < lines.Length) i++;
                    break;
                }
                if (line == "]") break;
                if (pendingKey == null)
                {
                    // Blank lines are skipped only where a key is expected; in value position a
                    // blank line is taken as an empty value.
                    if (line.Length == 0) continue;   // tolerate a blank where the next pair's *key* belongs
                    pendingKey = line;
                }
                else
                {
                    // A repeated key overwrites its earlier value.
                    props[pendingKey] = raw;
                    pendingKey = null;
                }
            }

            // A block with no pairs yields no component and no warning.
            if (props.Count == 0) return null;

            // Well-known keys map onto component fields.
            string designator = Pop(props, "DESIGNATOR", "Designator") ?? "";
            if (string.IsNullOrEmpty(designator))
            {
                design.Warnings.Add("Component block without DESIGNATOR");
                return null;
            }

            var c = new ParsedComponent
            {
                Designator   = designator,
                Footprint    = Pop(props, "FOOTPRINT", "Footprint"),
                PartType     = Pop(props, "PARTTYPE", "Part Type"),
                Description  = Pop(props, "DESCRIPTION", "Description"),
                Library      = Pop(props, "Library Name"),
                LibraryReference = Pop(props, "Library Reference"),
                Manufacturer = Pop(props, "Manufacturer"),
                Mpn          = Pop(props, "Manufacturer ref", "MPN", "Part Number"),
                Value        = Pop(props, "Value", "Comment"),
            };

            // Any remaining tagged pairs go into Properties.
            foreach (var kv in props)
            {
                string v = kv.Value.Trim();
                if (v.Length > 0) c.Properties[kv.Key] = v;
            }

            return c;
        }

        // Sample layout:
        //   (
        //   NETNAME
        //   U1-1
        //   R2-2 passive
        //   )
        private static ParsedNet ParseNetBlock(string[] lines, ref int i, ParsedDesign design)
        {
            string header = NextNonBlank(lines, ref i);
            // A block that closes or ends before a name yields no net.
            if (header == null || header == ")") return null;

            // The first non-blank line is the net name.
            var net = new ParsedNet
            {
                Name   = header.Trim(),
            };

            // Nodes are on separate lines inside the block.
            while (i < lines.Length)
            {
                string raw = lines[i++].TrimEnd();
                string line = raw.Trim();
                if (line == ")") break;
                if (line.Length == 0) continue;

                ParsedNetNode node = ParsePinLine(raw, design);
                if (node != null) net.Nodes.Add(node);
            }
            return net;
        }

        private static ParsedNetNode ParsePinLine(string line, ParsedDesign design)
        {
            // Splitting on null separators splits on any whitespace.
            var segments = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (segments.Count == 0) return null;

            string electricalType = null;
            // The electrical type is recognised only as the final token, ignoring case.
            if (ElectricalTypes.Contains(segments[segments.Count - 1]))
            {
                electricalType = segments[segments.Count - 1];
                segments.RemoveAt(segments.Count - 1);
            }
            // A line holding only an electrical type has no reference and is dropped.
            if (segments.Count == 0) return null;

            var (designator, pin) = SplitLastHyphen(segments[0]);
            // A token with no hyphen gives a null designator and a warning.
            if (designator == null) { design.Warnings.Add($"Malformed pin reference: {line}"); return null; }

            string pinFunction = null;
            if (segments.Count > 1)
                pinFunction = string.Join(" ", segments.Skip(1));

            return new ParsedNetNode
            {
                Designator   = designator,
                Pin          = pin,
                PinFunction  = pinFunction,
                ElectricalType = electricalType,
            };
        }

        private static (string Designator, string Pin) SplitLastHyphen(string s)
        {
            int idx = s.LastIndexOf('-');
            // Splitting at the last hyphen lets designators contain hyphens, e.g. "J-1-3" gives
            // "J-1" and pin "3".
            return idx >= 0 ? (s.Substring(0, idx), s.Substring(idx + 1)) : (null, s);
        }

        // ── Helpers ───────────────────────────────────────────────────────────
        private static string Pop(Dictionary<string, string> d, params string[] keys)
        {
            foreach (string k in keys)
            {
                if (!d.TryGetValue(k, out string v)) continue;
                d.Remove(k);
                // A key whose value is blank is still removed, and the next alias is tried.
                string t = v.Trim();
                if (t.Length > 0) return t;
            }
            return null;
        }

        private static string NextNonBlank(string[] lines, ref int i)
        {
            while (i < lines.Length)
            {
                string l = lines[i++].Trim();
                if (l.Length > 0) return l;
            }
            return null;
        }
    }
}
