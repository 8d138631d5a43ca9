using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PelteRa.Assessment.Parsers.Netlist
{
    /// <summary>
    /// Cadence Allegro / OrCAD Capture netlist (.dat) reader.
    ///
    /// <para>Sample:</para>
    /// <code>
    /// *PADS PCB Netlist Extracted From: C:\...\DESIGN.DSN Schematic Page 1
    /// *PADS PCB Netlist CreatedOn: Friday, September   5, 2025 17.28.8
    /// $PACKAGES
    /// !TSM_4!TSM-4XXP-2G002_2;, C568, C601, C622, C682, C560, C574, C581;
    /// !H30,H31,H32,H33!H-2X5PM_3M;,
    ///       H30, H31, H32, H33;
    /// $NETS
    /// !3V3;,d2.3,d3.27,r65.1,r67.1,U3,u25.50,...;
    /// $A_PROPERTIES
    /// !C1 (GROUND_ROOM$PWR3V3_DCDC);, C1;
    /// $END
    /// </code>
    /// <list type="bullet">
    ///   <item><b>Line continuation:</b> a physical line ending in <c>,</c> continues on the next.</item>
    ///   <item><b><c>$PACKAGES</c>:</b> <c>!&lt;device&gt;!&lt;value&gt;;, &lt;ref&gt;, ...</c> — a device group
    ///         binds many references; a continuation line carrying only refs belongs to the previous entry.</item>
    ///   <item><b><c>$NETS</c>:</b> <c>!&lt;net&gt;;,&lt;ref&gt;.&lt;pin&gt;,...</c> — nodes are <c>REF.PIN</c>
    ///         (split at the LAST dot, so <c>U1.1A</c> → <c>U1</c> pin <c>1A</c>).</item>
    ///   <item><b><c>$A_PROPERTIES</c>:</b> <c>!&lt;KEY&gt; &lt;value&gt;;, &lt;ref&gt;,...</c> — component
    ///         attributes kept out of band. <c>ROOM</c> becomes the component's sheet; other keys become
    ///         component properties.</item>
    ///   <item><b>No pin functions, no electrical types</b> — the format cannot carry them.</item>
    /// </list>
    /// </summary>
    public static class AllegroNetlistParser
    {
        /// <summary>
        /// Section headers are a whole line of "$" and upper-case letters or underscores, e.g.
        /// "$NETS".
        /// </summary>
        private static readonly Regex SectionRe =
            new Regex(@"^\$([A-Z_]+)\s*$", RegexOptions.Compiled);

        // "(Source: ...)" / "(Date: ...)" header comments.
        private static readonly Regex CommentRe =
            new Regex(@"^\((Source|Date|Comment|Title|Time):\s*(.*)\)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        // !<device>!<value>; , <ref>, <ref> — value may be empty
        private static readonly Regex PkgHeaderRe =
            new Regex(@"^!(?<device>[^!]+)!(?<value>.*?);,\s*(?<refs>.*)$", RegexOptions.Compiled);

        public static ParsedDesign Parse(string text, string sourceFile)
        {
            var design = new ParsedDesign { SourceFormat = "allegro", SourceFile = sourceFile };

            var lines = JoinContinuations(text);
            if (lines.Count == 0)
                throw new FormatException("Allegro: empty file");

            // A file without a leading $PACKAGES header still has its package lines read.
            string section = "PACKAGES"; // lines before any section header are read as packages

            foreach (var raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;

                Match sm = SectionRe.Match(line);
                // $END stops reading, so anything after it is never parsed.
                if (sm.Success) { section = sm.Groups[1].Value; if (section == "END") break; continue; }

                Match cm = CommentRe.Match(line);
                if (cm.Success)
                {
                    design.Metadata[cm.Groups[1].Value.ToLowerInvariant()] = cm.Groups[2].Value.Trim();
                    continue;
                }

                switch (section)
                {
                    case "PACKAGES":     ParsePackages(line, design); break;
                    case "NETS":         ParseNets(line, design); break;
                    case "A_PROPERTIES": ParseAProp(line, design); break;
                    case "SCHEDULE":     break; // ignored
                    default:
                        // Lines in unknown sections are kept as warnings rather than dropped
                        // silently.
                        design.Warnings.Add($"Unknown section '{section}': {line}");
                        break;
                }
            }

            // Nets are sorted by ordinal name after reconciliation so output order does not depend
            // on file order.
            design.Reconcile();
            design.Nets.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
            return design;
        }

        // ── Line continuations ────────────────────────────────────────────────
        /// <summary>
        /// A physical line ending in <c>,</c> continues on the next; the pieces are joined
        /// with a single space. A blank line ends any pending logical line.
        /// </summary>
        private static List<string> JoinContinuations(string text)
        {
            var output = new List<string>();
            string pending = "";

            foreach (var physical in text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n'))
            {
                string trimmed = physical.TrimEnd();
                if (trimmed.Length == 0)
                {
                    if (pending.Length > 0) { output.Add(pending); pending = ""; }
                    continue;
                }

                // Continuation pieces lose their leading indentation and are joined with one
                // space, so "!H..;," plus "H30, H31;" becomes "!H..;, H30, H31;".
                pending = pending.Length > 0 ? pending + " " + trimmed.TrimStart() : trimmed;
                if (!pending.EndsWith(","))
                {
                    output.Add(pending);
                    pending = "";
                }
            }
            // A last line still ending in a comma at end of file is kept rather than lost.
            if (pending.Length > 0) output.Add(pending);
            return output;
        }

        // ── Section handlers ──────────────────────────────────────────────────
        private static void ParsePackages(string line, ParsedDesign design)
        {
            Match m = PkgHeaderRe.Match(line);
            if (!m.Success) { design.Warnings.Add($"Unrecognised $PACKAGES line: {line}"); return; }

            string device = m.Groups["device"].Value.Trim();
            // A stray trailing semicolon left in the value is removed before unquoting.
            string value = Unquote(m.Groups["value"].Value.Trim().TrimEnd(';'));

            foreach (string refName in SplitRefs(m.Groups["refs"].Value))
            {
                design.Components.Add(new ParsedComponent
                {
                    Designator = refName,
                    Value = value.Length > 0 ? value : null,
                    PartType = device.Length > 0 ? device : null,
                    Footprint = device.Length > 0 ? device : null, // Cadence calls it the device
                });
            }
        }

        private static void ParseNets(string line, ParsedDesign design)
        {
            int split = line.IndexOf(";,", StringComparison.Ordinal);
            if (split < 0) { design.Warnings.Add($"Unrecognised $NETS line (no ';,'): {line}"); return; }

            // Net names are unquoted so quoted and bare spellings of a name match.
            var net = new ParsedNet { Name = Unquote(line.Substring(0, split).Trim().TrimStart('!')) };
            foreach (string refName in SplitRefs(line.Substring(split + 2)))
            {
                int dot = refName.LastIndexOf('.');
                // Nodes without a dot have no pin and are skipped without a warning.
                if (dot < 0) continue;
                net.Nodes.Add(new ParsedNetNode
                {
                    Designator = refName.Substring(0, dot),
                    Pin = refName.Substring(dot + 1),
                });
            }
            design.Nets.Add(net);
        }

        private static void ParseAProp(string line, ParsedDesign design)
        {
            int split = line.IndexOf(";,", StringComparison.Ordinal);
            if (split < 0) { design.Warnings.Add($"Unrecognised $A_PROPERTIES line: {line}"); return; }

            // !C1 (GROUND_ROOM$PWR3V3_DCDC)  →  key "C1", value "(GROUND_ROOM$PWR3V3_DCDC)"
            string head = line.Substring(0, split).Trim().TrimStart('!');
            int sp = head.IndexOf(' ');
            string key = Unquote((sp < 0 ? head : head.Substring(0, sp)).Trim());
            string value = Unquote(sp < 0 ? "" : head.Substring(sp + 1).Trim());

            // The lookup is rebuilt on every property line; with duplicate designators the first
            // component wins.
            var byRef = design.Components
                .GroupBy(c => c.Designator)
                .ToDictionary(g => g.Key, g => g.First());

            foreach (string refName in SplitRefs(line.Substring(split + 2)))
            {
                if (!byRef.TryGetValue(refName, out var comp))
                {
                    // A property may name a reference no package line declared; a bare component
                    // is created so the property is not lost.
                    comp = new ParsedComponent { Designator = refName };
                    design.Components.Add(comp);
                    byRef[refName] = comp;
                }

                // The ROOM property is taken as the component's sheet.
                if (key.ToUpperInvariant() == "ROOM")
                    comp.Sheet = value.Length > 0 ? value : comp.Sheet;
                else
                    comp.Properties[key] = value;
            }
        }

        // ── Helpers ───────────────────────────────────────────────────────────
        private static List<string> SplitRefs(string field) =>
            field.Split(',').Select(r => r.Trim().Trim('\'', '"', ';')).Where(r => r.Length > 0).ToList();

        private static string Unquote(string s)
        {
            // Quotes are stripped only when both ends carry the same quote character.
            if (s.Length >= 2 && s[0] == s[s.Length - 1] && (s[0] == '\'' || s[0] == '"'))
                return s[1..^1];
            return s;
        }
    }
}
