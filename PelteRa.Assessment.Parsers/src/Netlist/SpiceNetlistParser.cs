/*
 * Reads SPICE netlist text into a ParsedDesign of top-level components and the nets on their pins.
 * Preprocess normalises line endings, strips inline and full-line comments and joins '+'
 * continuation lines. Parse then skips a leading title line, ignores lines inside .subckt bodies,
 * stops at .end and passes each element line to ParseElement. ParseElement uses the element
 * letter's node count to split operands into pins and a remainder, which AttachRemainder turns
 * into a value or a model reference. Unknown letters and duplicate designators become warnings,
 * not errors.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace PelteRa.Assessment.Parsers.Netlist;

public static class SpiceNetlistParser
{
    /// <summary>Number of terminal nodes each SPICE element letter takes, before any model.</summary>
    private static readonly Dictionary<char, int?> NodesPerLetter = new()
    {
        ['A'] = null, ['B'] = 2, ['C'] = 2, ['D'] = 2, ['E'] = 4, ['F'] = 2,
        ['G'] = 4, ['H'] = 2, ['I'] = 2, ['J'] = 3, ['K'] = 0, ['L'] = 2,
        ['M'] = 4, ['N'] = 4, ['O'] = 4, ['P'] = null, ['Q'] = 3, ['R'] = 2,
        ['S'] = 4, ['T'] = 4, ['U'] = 3, ['V'] = 2, ['W'] = 2, ['X'] = null,
        ['Y'] = 4, ['Z'] = 3,
    };

    /// <summary>key=value relational parameter, appearing after a model name.</summary>
    private static readonly Regex ParamRe = new(@"^[A-Za-z_][A-Za-z0-9_]*\s*=", RegexOptions.Compiled);

    /// <summary>Numeric value, optionally with SPICE magnitude suffix. "10n", "1.5Meg", "3.3v".</summary>
    private static readonly Regex NumericRe =
        new(@"^[+-]?(\d+\.?\d*|\.\d+)([eE][+-]?\d+)?(t|g|meg|k|mil|m|u|n|p|f)?[a-zA-Z]*$",
            RegexOptions.Compiled);

    public static ParsedDesign Parse(string text, string sourceFile)
    {
        var design = new ParsedDesign { SourceFormat = "spice", SourceFile = sourceFile };
        var lines = Preprocess(text);
        if (lines.Count == 0)
            throw new FormatException("Empty SPICE file");

        // The first line is taken as a title and skipped unless it is a dot command.
        IEnumerable<string> work = lines[0].Trim().StartsWith(".") ? lines : lines.Skip(1);

        // Only the stack's count is read, so nested .subckt blocks stay skipped until every one is
        // closed by .ends; an .ends with nothing open is ignored.
        var subcktStack = new Stack<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var raw in work)
        {
            var line = raw.Trim();
            if (string.IsNullOrEmpty(line))
                continue;

            if (line.StartsWith("."))
            {
                // A null separator splits on whitespace, and lowercasing lets ".SUBCKT" and ".End"
                // match.
                string keyword = line.Split(null as char[], 2)[0].ToLowerInvariant();
                if (keyword == ".subckt")
                {
                    string name = line.Split(null).ElementAtOrDefault(1) ?? "";
                    subcktStack.Push(name);
                }
                else if (keyword == ".ends")
                {
                    if (subcktStack.Count > 0)
                        subcktStack.Pop();
                }
                else if (keyword == ".end")
                {
                    // Anything after .end, elements included, is ignored.
                    break;
                }
                continue;
            }

            if (subcktStack.Count > 0)
                continue; // inside a .subckt body

            var comp = ParseElement(line, design);
            if (comp != null)
            {
                // Duplicates are still added, only warned about; the set is ordinal, so "R1" and
                // "r1" count as distinct.
                if (!seen.Add(comp.Designator))
                    design.Warnings.Add($"Duplicate designator: {comp.Designator}");
                design.Components.Add(comp);
            }
        }

        design.Reconcile();
        design.Nets.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
        return design;
    }

    private static List<string> Preprocess(string text)
    {
        var lines = new List<string>();
        // CRLF and lone CR both become LF before splitting.
        foreach (var raw in text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n'))
        {
            var line = StripInlineComment(raw);
            // '*' comment lines are dropped except the first line, which is kept because Parse may
            // treat it as the title.
            if (line.TrimStart().StartsWith("*") && lines.Count > 0)
                continue;

            if (line.TrimStart().StartsWith("+"))
            {
                if (lines.Count > 0)
                {
                    // The '+' and the spaces after it are removed, and the text is appended to the
                    // previous kept line with one space; a '+' line with nothing before it is
                    // dropped.
                    lines[lines.Count - 1] = lines[lines.Count - 1].TrimEnd() + " " + line.TrimStart().Substring(1).TrimStart();
                }
                continue;
            }

            lines.Add(line);
        }
        return lines;
    }

    /// <summary>
    /// Strip inline comments ("; ..." or "$ ..."). Models with parameterized sub-circuit
    /// parameters can contain "$" inside a quoted string, so skip anything inside quotes/parens.
    /// </summary>
    private static string StripInlineComment(string line)
    {
        var sb = new StringBuilder();
        // Parenthesis depth keeps ';' and '$' inside (...) from cutting the line, and a quote only
        // closes on the same quote character; for example `R1 a b 1k ; load` becomes `R1 a b 1k `.
        int depth = 0;
        char? quote = null;
        foreach (char ch in line)
        {
            if (quote.HasValue)
            {
                sb.Append(ch);
                if (ch == quote.Value)
                    quote = null;
                continue;
            }

            if (ch == '"' || ch == '\'')
            {
                quote = ch;
                sb.Append(ch);
                continue;
            }
            if (ch == '(') depth++;
            else if (ch == ')') depth = Math.Max(0, depth - 1);

            if (depth == 0 && (ch == ';' || ch == '$'))
                break;

            sb.Append(ch);
        }
        return sb.ToString();
    }

    private static ParsedComponent? ParseElement(string line, ParsedDesign design)
    {
        // The element letter is the designator's first character, compared case-insensitively.
        var parts = line.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return null;

        string designator = parts[0];
        char letter = char.ToUpperInvariant(designator[0]);

        // A line whose first character is not a letter in the table is warned about and skipped.
        if (!NodesPerLetter.TryGetValue(letter, out var nodeSpec))
        {
            design.Warnings.Add($"Unknown element type '{letter}' on line: {line}");
            return null;
        }

        var comp = new ParsedComponent { Designator = designator, PartType = LetterToType(letter) };
        var operands = parts.Skip(1).ToArray();

        // Tokens containing '=' are dropped, the last remaining operand is the subcircuit name and
        // the others become pins in order; `X1 in out amp gain=2` gives pins in, out and PartType
        // "amp", while no such operands gives "SUBCKT" and no pins.
        if (letter == 'X')
        {
            // Last operand that is not a key=value assignment is the sub-circuit reference.
            var nonParam = operands.Where(t => !t.Contains('=')).ToList();
            string? lib = nonParam.Count > 0 ? nonParam[nonParam.Count - 1] : null;
            var nodes = nonParam.Count > 0 ? nonParam.Take(nonParam.Count - 1).ToList() : new List<string>();
            comp.PartType = lib ?? "SUBCKT";
            comp.LibraryReference = lib;
            comp.Value = lib;
            AttachPins(comp, nodes);
            return comp;
        }

        // Mutual inductance gets no pins; only its third operand is kept, e.g. Value "0.99" from
        // `K1 L1 L2 0.99`.
        if (letter == 'K')
        {
            if (operands.Length >= 3)
                comp.Value = operands[2];
            return comp;
        }

        // A and P have a null count and land here with no pins; X and K, the other letters without
        // a positive count, were handled above.
        var nodeCount = nodeSpec ?? 0;
        if (nodeCount == 0)
        {
            design.Warnings.Add($"Element '{designator}' has variable node count; stored verbatim");
            return comp;
        }

        // A BJT whose fourth operand is not a model name carries a substrate node as well.
        if (letter == 'Q' && operands.Length >= 5 && !LooksLikeModel(operands[3]))
            nodeCount = 4;
        // F and H take two nodes, skip the third operand, and read the remainder from the fourth
        // on; `F1 a b Vsense 2` gives pins a, b and Value "2".
        if (letter == 'F' || letter == 'H')
        {
            AttachPins(comp, operands.Take(2));
            AttachRemainder(comp, operands.Skip(3), letter);
            return comp;
        }

        // For example `R1 n1 n2 10k` gives pin 1 on n1, pin 2 on n2 and Value "10k".
        AttachPins(comp, operands.Take(nodeCount));
        AttachRemainder(comp, operands.Skip(nodeCount), letter);
        return comp;
    }

    /// <summary>A token that is neither numeric nor a ground-like net name is taken as a model name.</summary>
    private static bool LooksLikeModel(string tok)
    {
        // Numeric tokens and ground names return false, so `Q1 c b e 0 npn` gets four pins, while
        // "npn" returns true.
        return !NumericRe.IsMatch(tok) && tok.ToLowerInvariant() is not ("gnd" or "0" or "agnd" or "vss");
    }

    private static void AttachPins(ParsedComponent comp, IEnumerable<string> nodes)
    {
        // Pins are numbered from "1" in operand order.
        int i = 1;
        foreach (var n in nodes)
            comp.Pins.Add(new ParsedPin { Number = (i++).ToString(), Net = n });
    }

    private static void AttachRemainder(ParsedComponent comp, IEnumerable<string> rest, char letter)
    {
        var flat = new List<string>();
        foreach (var tok in rest)
            if (!ParamRe.IsMatch(tok))
                flat.Add(tok);
        // The DC or AC keyword of a source is dropped, so `V1 a 0 DC 5` gets Value "5".
        if ((letter == 'V' || letter == 'I') && flat.Count > 0 && flat[0].ToUpperInvariant() is "DC" or "AC")
            flat.RemoveAt(0);
        if (flat.Count == 0) return;

        string first = flat[0];
        // A numeric first token is the value; otherwise it is taken as a model that replaces the
        // letter-based PartType, e.g. `D1 a k 1N4148` gives PartType "1N4148".
        if (NumericRe.IsMatch(first))
        {
            comp.Value = first;
            return;
        }

        comp.PartType = first;
        comp.LibraryReference = first;

        // Passive components typically carry an inline value after the model.
        bool isPassive = letter switch {
            'R' or 'C' or 'L' => true, 
            _ => false 
        };

        // A resistor, capacitor or inductor with a model can still carry a value, so `R1 a b rmod
        // 10k` gives PartType "rmod" and Value "10k".
        if (isPassive && flat.Count > 1 && NumericRe.IsMatch(flat[1]))
            comp.Value = flat[1];
    }

    /// <summary>
    /// Every letter in NodesPerLetter has a case here, so ParseElement never gets "unknown".
    /// </summary>
    private static string LetterToType(char letter) => letter switch
    {
        'R' => "resistor", 'C' => "capacitor", 'L' => "inductor",
        'D' => "diode", 'V' => "voltage_source", 'I' => "current_source",
        'Q' => "bjt", 'M' => "mosfet", 'J' => "jfet", 'Z' => "mesfet",
        'B' => "behavioural_source", 'E' => "vcvs", 'F' => "cccs",
        'G' => "vccs", 'H' => "ccvs", 'K' => "mutual_inductance",
        'S' => "vc_switch", 'W' => "cc_switch", 'T' => "lossless_tline",
        'O' => "lossy_tline", 'U' => "rc_tline", 'Y' => "lossy_tline",
        'A' => "xspice_device", 'N' => "bsimsoi", 'P' => "coupled_tline",
        'X' => "subcircuit", _ => "unknown",
    };
}
