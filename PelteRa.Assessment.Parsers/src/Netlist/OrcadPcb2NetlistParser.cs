using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PelteRa.Assessment.Parsers.Netlist
{
    /// <summary>
    /// OrCAD <b>PCB II</b> netlist — a parenthesised form per component,
    /// <c>(timestamp footprint reference value… (pin net) …)</c>, with <c>{…}</c> comments.
    /// </summary>
    public static class OrcadPcb2NetlistParser
    {
        public static ParsedDesign Parse(string text, string sourceFile)
        {
            var design = new ParsedDesign { SourceFormat = "orcadpcb2", SourceFile = sourceFile };

            var tokens = Tokenise(text, design);
            // An input with only comments or whitespace yields no tokens and is rejected.
            if (tokens.Count == 0) throw new FormatException("OrCAD PCB II: no tokens found");

            var root = SExpr.Parse(tokens) as SList;
            if (root == null) throw new FormatException("OrCAD PCB II: could not build parse tree");

            // Every top-level list is treated as one component form; top-level atoms are ignored.
            foreach (SNode item in root.Items)
            {
                if (item is not SList form) continue;
                ParsedComponent c = ParseComponent(form, design);
                if (c != null) design.Components.Add(c);
            }

            design.Reconcile();
            design.Nets.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
            return design;
        }

        /// <summary>
        /// Tokeniser honouring the netlist's own lexical rules:
        /// <list type="bullet">
        ///   <item><c>{comment}</c> — skipped</item>
        ///   <item><c>"string"</c> — kept with its quotes and backslash escapes</item>
        ///   <item><c>()</c> — always tokens of their own, so parentheses never need surrounding spaces</item>
        /// </list>
        /// </summary>
        private static List<string> Tokenise(string text, ParsedDesign design)
        {
            var tokens = new List<string>();
            int i = 0, n = text.Length;

            while (i < n)
            {
                char c = text[i];

                if (char.IsWhiteSpace(c)) { i++; continue; }

                if (c == '{')
                {
                    int close = text.IndexOf('}', i + 1);
                    // An unclosed comment ends tokenising, so everything after it is dropped with
                    // a warning.
                    if (close < 0) { design.Warnings.Add("Unterminated {comment}"); break; }
                    i = close + 1;
                    continue;
                }

                if (c == '(' || c == ')')
                {
                    tokens.Add(c.ToString());
                    i++;
                    continue;
                }

                if (c == '"')
                {
                    // Quoted string — backslash escapes the next character.
                    int j = i + 1;
                    var sb = new System.Text.StringBuilder("\"");
                    while (j < n)
                    {
                        // An escape keeps both the backslash and the next character, so an escaped
                        // quote does not end the string.
                        if (text[j] == '\\' && j + 1 < n) { sb.Append(text[j]).Append(text[j + 1]); j += 2; continue; }
                        sb.Append(text[j]);
                        if (text[j] == '"') { j++; break; }
                        j++;
                    }
                    tokens.Add(sb.ToString());
                    i = j;
                    continue;
                }

                if (c == '}') { design.Warnings.Add("Stray } outside a comment"); i++; continue; }

                int end = i;
                // Braces end a bare atom so a comment written right after a token is still
                // recognised.
                while (end < n && !char.IsWhiteSpace(text[end]) && text[end] != '(' && text[end] != ')'
                       && text[end] != '{' && text[end] != '}') end++;
                tokens.Add(text.Substring(i, end - i));
                i = end;
            }
            return tokens;
        }

        // (timestamp footprint reference value… (pin net) …). A footprint with an embedded space
        // arrives as two atoms; when the third atom is not reference-like but the fourth is,
        // the first two footprint atoms are rejoined.
        private static ParsedComponent ParseComponent(SList form, ParsedDesign design)
        {
            var atoms = new List<string>();
            var pins = new List<SList>();

            foreach (SNode node in form.Items)
            {
                if (node is SList sub) { pins.Add(sub); continue; }        // (pin net)
                if (node is SAtom a) atoms.Add(SExpr.Str(a) ?? "");
            }

            // A component needs at least stamp, footprint and reference.
            if (atoms.Count < 3) { design.Warnings.Add("Short component form"); return null; }

            string stamp, footprint, reference, value;
            // E.g. atoms "/1A2B", "SOIC", "8", "U1", "LM358" give footprint "SOIC 8", reference
            // "U1", value "LM358"; at least five atoms are needed so a value remains.
            if (atoms.Count >= 5 && !RefRe.IsMatch(atoms[2]) && RefRe.IsMatch(atoms[3]))
            {
                stamp = atoms[0];
                footprint = atoms[1] + " " + atoms[2];                     // rejoin the split footprint
                reference = atoms[3];
                value = string.Join(" ", atoms.Skip(4));
                design.Warnings.Add($"Footprint with embedded space for {reference}: {footprint}");
            }
            else
            {
                stamp = atoms[0];
                footprint = atoms[1];
                reference = atoms[2];
                // Multi-word values are rejoined with single spaces.
                value = atoms.Count >= 4 ? string.Join(" ", atoms.Skip(3)) : null;
            }

            var c = new ParsedComponent { Designator = reference, Footprint = footprint, Value = value };

            // A "/"-prefixed timestamp atom carries the schematic sheet path; anything else
            // is kept as a plain timestamp property.
            if (!string.IsNullOrEmpty(stamp))
            {
                if (stamp.StartsWith("/")) c.Sheet = stamp;
                else c.Properties["timestamp"] = stamp;
            }

            foreach (SList pin in pins)
            {
                var xs = pin.Items.OfType<SAtom>().Select(a => SExpr.Str(a) ?? "").ToList();
                // A pin form needs both a pin number and a net name.
                if (xs.Count < 2) { design.Warnings.Add("Malformed pin form"); continue; }
                c.Pins.Add(new ParsedPin { Number = xs[0], Net = xs[1] });
            }
            return c;
        }

        /// <summary>
        /// References are one to four letters, digits, then optional letters, digits or
        /// underscores, e.g. "U12" or "R3A".
        /// </summary>
        private static readonly Regex RefRe =
            new Regex(@"^[A-Za-z]{1,4}\d+[A-Za-z0-9_]*$", RegexOptions.Compiled);
    }
}
