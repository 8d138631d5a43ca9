/*
 * Splits S-expression text into tokens, builds a tree of SList and SAtom nodes from them, and
 * flattens a node back to plain text. Tokenise runs first. Parse reads a single top-level
 * expression from the start of the token list and leaves any trailing tokens unread. Str
 * recursively joins list items with spaces and unquotes quoted atoms, returning null when the
 * result would be empty.
 */
using System.Runtime.CompilerServices;
using System.Text;

namespace PelteRa.Assessment.Parsers.Netlist;

public static class SExpr
{
    public static List<string> Tokenise(string text)
    {
        var tokens = new List<string>();
        int i = 0, n = text.Length;
        while (i < n)
        {
            char c = text[i];
            if (char.IsWhiteSpace(c))
            {
                i++;
            }
            else if (c == '(' || c == ')')
            { 
                tokens.Add(c.ToString());
                i++;
            }
            else if (c == '"')
            {
                // A quoted string becomes one token that keeps its quotes and backslash escapes,
                // and an unterminated string runs to the end of the text; for example `"a\"b" x`
                // yields `"a\"b"` then `x`.
                int j = i + 1;
                var sb = new StringBuilder("\"");
                while (j < n)
                {
                    // An escape pair is copied whole so an escaped quote does not end the token; a
                    // backslash as the very last character falls to the else branch.
                    if (text[j] == '\\' && j + 1 < n)
                    {
                        sb.Append(text[j]).Append(text[j + 1]);
                        j += 2;
                    }
                    else
                    {
                        sb.Append(text[j]);
                        if (text[j] == '"') { j++; break; }
                        j++;
                    }
                }
                tokens.Add(sb.ToString());
                i = j;
            }
            else
            {
                // A bare atom stops at whitespace or a parenthesis, so `(net1)` gives three
                // tokens.
                int j = i;
                while (j < n && !char.IsWhiteSpace(text[j]) && text[j] != '(' && text[j] != ')') j++;
                tokens.Add(text.Substring(i, j - i));
                i = j;
            }
        }
        return tokens;
    }

    public static SNode Parse(IReadOnlyList<string> tokens)
    {
        int idx = 0;
        return Read(tokens, ref idx);
    }

    private static SNode Read(IReadOnlyList<string> tokens, ref int idx)
    {
        // Deeply nested input throws InsufficientExecutionStackException here instead of
        // overflowing the stack.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        if (idx >= tokens.Count)
            throw new FormatException("Unexpected end of input");

        string tok = tokens[idx++];
        if (tok == "(")
        {
            var list = new SList();
            // Items are read recursively up to the matching ')'; if the tokens run out first, a
            // missing-')' error is raised.
            while (idx < tokens.Count && tokens[idx] != ")")
                list.Items.Add(Read(tokens, ref idx));
            if (idx >= tokens.Count)
                throw new FormatException("Missing ')'");
            idx++; // consume the ')'
            return list;
        }

        if (tok == ")")
            throw new FormatException("Unexpected ')'");

        return new SAtom(tok);
    }

    public static string? Str(SNode? node)
    {
        if (node == null)
            return null;

        RuntimeHelpers.EnsureSufficientExecutionStack();

        switch (node)
        {
            case SList list:
                {
                    // Null children become empty strings, so an empty sublist leaves a double
                    // space inside the result; Trim only removes outer spaces, e.g. (a () b) gives
                    // "a  b".
                    string joined = string.Join(" ", list.Items.Select(x => Str(x) ?? "")).Trim();
                    return joined.Length == 0 ? null : joined;
                }

            case SAtom atom:
                {
                    string raw = atom.Raw;
                    if (raw.Length >= 2 && raw[0] == '"' && raw[raw.Length - 1] == '"')
                    {
                        // Only quoted atoms are unescaped, and only \\, \" and \n are handled; any
                        // other escape stays verbatim.
                        raw = raw.Substring(1, raw.Length - 1 - 1);
                        raw = raw.Replace("\\\\", "\\").Replace("\\\"", "\"").Replace("\\n", "\n");
                    }
                    return raw.Length == 0 ? null : raw;
                }

            default:
                return null;
        }
    }
}
