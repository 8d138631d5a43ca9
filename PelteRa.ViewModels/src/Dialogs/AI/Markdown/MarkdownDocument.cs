using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PelteRa.ViewModels.Dialogs.AI.Markdown;

/// <summary>A block element. The view chooses a <c>DataTemplate</c> per concrete type.</summary>
public abstract record MdBlock;

/// <summary>Heading</summary>
public sealed record MdHeading(int Level, IReadOnlyList<MdInline> Inlines) : MdBlock;

/// <summary>A fenced code block with the language named after its opening fence.</summary>
public sealed record MdCode(string Language, string Text) : MdBlock;

/// <summary>A bulleted or numbered list.</summary>
public sealed record MdList(bool Ordered, IReadOnlyList<MdListItem> Items) : MdBlock;

/// <summary>
/// Prose. Inline markup is resolved by <see cref="MarkdownParser.ParseInlines"/>.
/// </summary>
public sealed record MdParagraph(IReadOnlyList<MdInline> Inlines) : MdBlock;

/// <summary>One table cell. The separator row's alignment markers are not kept.</summary>
public sealed record MdTableCell(IReadOnlyList<MdInline> Inlines);

/// <summary>Hairline</summary>
public sealed record MdRule : MdBlock;

/// <summary>
/// One row of a table; the first is the header.
/// </summary>
public sealed record MdTableRow(IReadOnlyList<MdTableCell> Cells);

/// <summary>
/// A GitHub-flavoured table: the header row and the body rows below the separator row.
/// </summary>
public sealed record MdTable(MdTableRow Header, IReadOnlyList<MdTableRow> Rows) : MdBlock;

/// <summary>
/// A block quote.
/// </summary>
public sealed record MdQuote(IReadOnlyList<MdInline> Inlines) : MdBlock;

/// <summary>
/// Reads Markdown text into <see cref="MdBlock"/> elements.
/// </summary>
/// <remarks>
/// <para>
/// Scope is GitHub-flavoured Markdown, which is what a model and its tool output actually emit:
/// headings, paragraphs, bulleted/numbered/task lists, block quotes, tables, fenced code, and the
/// inline run of bold / italic / strikethrough / code spans, links and images.
/// </para>
/// <para>
/// No indented code blocks, no reference links, no raw inline HTML. A construct this parser does
/// not recognise degrades to a <see cref="MdParagraph"/> rather than to nothing.
/// </para>
/// </remarks>
public static class MarkdownParser
{
    /// <summary>Whether <paramref name="c"/> may be escaped with a backslash.</summary>
    static bool IsEscapable(char c)
    {
        return "\\`*_{}[]()#+-.!~|>".IndexOf(c) >= 0;
    }

    /// <summary>
    /// Parses <paramref name="text"/> into block elements, in document order.
    /// </summary>
    public static IReadOnlyList<MdBlock> Parse(string? text)
    {
        List<MdBlock> blocks = [];
        if (string.IsNullOrEmpty(text))
        {
            return blocks;
        }

        // Both CRLF and lone CR become LF before splitting, so every later test sees bare lines
        // with no trailing '\r'.
        string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

        List<string> para = [];
        List<MdListItem> items = [];
        List<string> quote = [];
        bool listOrdered = false;

        void FlushParagraph()
        {
            if (para.Count > 0)
            {
                blocks.Add(new MdParagraph(ParseInlines(string.Join(" ", para))));
                para.Clear();
            }
        }

        void FlushList()
        {
            if (items.Count > 0)
            {
                blocks.Add(new MdList(listOrdered, [.. items]));
                items.Clear();
            }
        }

        void FlushQuote()
        {
            if (quote.Count > 0)
            {
                blocks.Add(new MdQuote(ParseInlines(string.Join(" ", quote))));
                quote.Clear();
            }
        }

        void FlushAll()
        {
            FlushParagraph();
            FlushList();
            FlushQuote();
        }

        for (int i = 0; i < lines.Length; i++)
        {
            string raw = lines[i];
            string trimmed = raw.TrimStart();

            // A fence is checked first so that nothing inside a code block is read as a heading,
            // list or table.
            if (trimmed.StartsWith("```", StringComparison.Ordinal))
            {
                FlushAll();
                string language = trimmed.Substring(3).Trim();
                StringBuilder code = new();
                // This skips the opening fence line. The loop stops on the closing fence without
                // consuming it, and the outer for's increment then steps past it. An unclosed
                // fence takes every remaining line as code.
                i++;
                while (i < lines.Length && !lines[i].TrimStart().StartsWith("```", StringComparison.Ordinal))
                {
                    code.Append(lines[i++]).Append('\n');
                }

                // Only the final newline from the append loop is trimmed; inner blank lines stay.
                // An empty block yields empty Text.
                blocks.Add(new MdCode(language, code.ToString().TrimEnd('\n')));
                continue;
            }

            if (trimmed.Length == 0)
            {
                FlushParagraph();
                FlushQuote();
                // The list survives the blank only while items are open and the next non-blank
                // line parses as an item.
                if (items.Count == 0 || !MarkdownParser.NextNonBlankIsListItem(lines, i + 1))
                {
                    // A blank line ends a list unless another item follows - a loose list
                    // has a blank between every item. Only flush once the next non-blank
                    // line is not an item.
                    FlushList();
                }

                continue;
            }

            // A setext underline only means something with a paragraph to underline; after a
            // heading or a blank line a `---` stays a rule.
            if (para.Count > 0 && MarkdownParser.IsSetextUnderline(trimmed, out int setextLevel))
            {
                IReadOnlyList<MdInline> inlines = ParseInlines(string.Join(" ", para));
                para.Clear();
                blocks.Add(new MdHeading(setextLevel, inlines));
                continue;
            }

            // This test comes after the setext check, so `---` directly under paragraph text
            // becomes a level-2 heading, and after a blank or a heading it becomes a rule.
            if (MarkdownParser.IsRule(trimmed))
            {
                FlushAll();
                blocks.Add(new MdRule());
                continue;
            }

            int hashes = 0;
            while (hashes < trimmed.Length && trimmed[hashes] == '#')
            {
                hashes++;
            }

            // A space must follow the hashes, so `#tag` and seven or more hashes fall through to a
            // paragraph. `### Title` gives level 3 with text "Title".
            if (hashes is >= 1 and <= 6 && hashes < trimmed.Length && trimmed[hashes] == ' ')
            {
                FlushAll();
                blocks.Add(new MdHeading(hashes, ParseInlines(trimmed.Substring(hashes + 1).Trim())));
                continue;
            }

            // A table is recognised only when the line below is a separator row. A line with pipes
            // but no separator stays prose.
            if (trimmed.Contains('|') && i + 1 < lines.Length && MarkdownParser.IsSeparatorRow(lines[i + 1]))
            {
                FlushAll();
                MdTableRow header = new([.. MarkdownParser.SplitRow(trimmed).Select(ParseInlines).Select(static c => new MdTableCell(c))]);
                List<MdTableRow> rows = [];
                // This skips the header and separator lines. Body rows run until a blank line or a
                // line without '|'.
                i += 2;
                for (; i < lines.Length && lines[i].TrimStart().Length > 0 && lines[i].Contains('|'); i++)
                {
                    rows.Add(new MdTableRow([.. MarkdownParser.SplitRow(lines[i]).Select(ParseInlines).Select(static c => new MdTableCell(c))]));
                }

                // This steps back one line so the for loop's increment lands on the first line
                // after the table rather than skipping it.
                i--;
                blocks.Add(new MdTable(header, rows));
                continue;
            }

            // Consecutive quote lines are joined with spaces into one MdQuote. Nested `>>` keeps
            // its second '>' as text.
            if (trimmed.StartsWith(">", StringComparison.Ordinal))
            {
                FlushParagraph();
                FlushList();
                quote.Add(trimmed.Substring(1).TrimStart());
                continue;
            }

            if (MarkdownParser.TryParseListItem(trimmed, out bool ordered, out string content))
            {
                FlushParagraph();
                FlushQuote();
                // Nesting depth is two columns per level, capped at 6. Four spaces or one tab give
                // level 2.
                int level = Math.Min(IndentWidth(raw) / 2, 6);
                // The last item's kind decides the whole list, so mixed bullets and numbers in one
                // run become one list.
                listOrdered = ordered;

                bool? checkedState = TryParseTaskMarker(ref content);
                items.Add(new MdListItem(ParseInlines(content), level, ordered, checkedState));
                continue;
            }

            // Plain text closes an open list or quote. Lazy continuation lines are not folded into
            // the previous item.
            FlushList();
            FlushQuote();
            para.Add(trimmed);
        }

        FlushAll();
        return blocks;
    }

    /// <summary>
    /// Setext underline test: a line made only of <c>=</c> (level 1) or only of <c>-</c>
    /// (level 2). A space in the middle means it is not an underline.
    /// </summary>
    static bool IsSetextUnderline(string trimmed, out int level)
    {
        level = 0;
        if (trimmed.Length == 0)
        {
            return false;
        }

        // A single '-' or '=' also qualifies, so one dash under a paragraph makes it a heading.
        char rune = trimmed[0];
        if (rune != '=' && rune != '-')
        {
            return false;
        }

        foreach (char c in trimmed)
        {
            if (c != rune)
            {
                return false;
            }
        }

        level = rune == '=' ? 1 : 2;
        return true;
    }

    static bool NextNonBlankIsListItem(string[] lines, int from)
    {
        for (int k = from; k < lines.Length; k++)
        {
            string t = lines[k].TrimStart();
            if (t.Length > 0)
            {
                // Only the first non-blank line counts. Any other construct there ends the list.
                return MarkdownParser.TryParseListItem(t, out _, out _);
            }
        }

        return false;
    }

    /// <summary>Width of a line's leading whitespace, counting a tab as a full four-column stop.</summary>
    static int IndentWidth(string line)
    {
        int width = 0;
        foreach (char c in line)
        {
            if (c == ' ')
            {
                width++;
            }
            else if (c == '\t')
            {
                // A tab counts as four columns whatever its position, not as the distance to the
                // next tab stop.
                width += 4;
            }
            else
            {
                break;
            }
        }

        return width;
    }

    static bool IsRule(string trimmed)
    {
        // Spaces are removed first, so `- - -` and `* * *` count as rules too.
        string c = trimmed.Replace(" ", string.Empty);
        return c.Length >= 3 && c[0] is '-' or '*' or '_' && c.All(ch => ch == c[0]);
    }

    static bool IsSeparatorRow(string line)
    {
        // This is a cheap early rejection. Every cell must still hold a dash and only dashes,
        // colons or spaces.
        if (!line.Contains('-'))
        {
            return false;
        }

        List<string> cells = MarkdownParser.SplitRow(line);
        return cells.Count > 0 && cells.All(static c => c.Length > 0 && c.All(static ch => ch is ' ' or '-' or ':') && c.Contains('-'));
    }

    static List<string> SplitRow(string line)
    {
        // A leading and a trailing pipe are each optional and dropped, so `| a | b |` and `a | b`
        // both give two cells. An escaped `\|` still splits.
        string t = line.Trim();
        if (t.StartsWith("|", StringComparison.Ordinal))
        {
            t = t.Substring(1);
        }

        if (t.EndsWith("|", StringComparison.Ordinal))
        {
            t = t.Substring(0, t.Length - 1);
        }

        return [.. t.Split('|').Select(static c => c.Trim())];
    }

    /// <summary>
    /// Recognises a bulleted (<c>*</c>, <c>-</c>, <c>+</c>) or numbered (<c>1.</c>, <c>1)</c>)
    /// list marker and returns the item's content after it.
    /// </summary>
    static bool TryParseListItem(string trimmed, out bool ordered, out string content)
    {
        ordered = false;
        content = string.Empty;

        // The marker needs a following space, so `**bold**` and `-1` are not items.
        if (trimmed.Length >= 2 && trimmed[1] == ' ' && trimmed[0] is '*' or '-' or '+')
        {
            content = trimmed.Substring(2);
            return true;
        }

        int digits = 0;
        while (digits < trimmed.Length && char.IsDigit(trimmed[digits]))
        {
            digits++;
        }

        // Both `1.` and `1)` are accepted. The number itself is discarded, so the rendered
        // numbering never follows the source.
        if (digits > 0 && digits + 1 < trimmed.Length && trimmed[digits] is ')' or '.' && trimmed[digits + 1] == ' ')
        {
            ordered = true;
            content = trimmed.Substring(digits + 2);
            return true;
        }

        return false;
    }

    /// <summary>
    /// GitHub-flavoured task marker: <c>[ ]</c> / <c>[x]</c> ahead of the item text. The marker
    /// is stripped and kept as state - leaving it would print a literal <c>[ ]</c> under every
    /// bullet.
    /// </summary>
    static bool? TryParseTaskMarker(ref string content)
    {
        string trimmed = content.TrimStart();
        // Only a space, `x` or `X` between the brackets counts. Anything else leaves the content
        // untouched and returns null, meaning not a task.
        bool? state = trimmed.Length >= 3 && trimmed[0] == '[' && trimmed[2] == ']' ? trimmed[1] switch
        {
            ' ' => false,
            'x' or 'X' => true,
            _ => null,
        } : null;
        if (!state.HasValue)
        {
            return null;
        }

        // An item with only a marker, such as `[x]`, keeps empty content.
        content = trimmed.Length > 3 ? trimmed.Substring(3).TrimStart() : string.Empty;
        return state;
    }

    /// <summary>
    /// Splits a run of text into inline runs: escaped characters, images, links, code spans
    /// and emphasis.
    /// </summary>
    public static IReadOnlyList<MdInline> ParseInlines(string text)
    {
        List<MdInline> runs = [];
        if (string.IsNullOrEmpty(text))
        {
            return runs;
        }

        int i = 0;
        StringBuilder plain = new();

        void FlushPlain()
        {
            if (plain.Length > 0)
            {
                runs.Add(new MdInline(plain.ToString(), MdInlineKind.Text));
                plain.Clear();
            }
        }

        while (i < text.Length)
        {
            char c = text[i];

            // Escapes are handled before any other inline test so that `\*` and `\[` stay literal.
            // A backslash before a non-escapable character is kept as text.
            if (c == '\\' && i + 1 < text.Length && MarkdownParser.IsEscapable(text[i + 1]))
            {
                plain.Append(text[i + 1]);
                i += 2;
                continue;
            }

            // The image test must run before the link test, or `![alt](src)` would become a '!'
            // followed by a link.
            if (c == '!' && i + 1 < text.Length && text[i + 1] == '[' && MarkdownParser.TryParseLink(text, i + 1, out string imageText, out string imageUrl, out int imageEnd))
            {
                FlushPlain();
                runs.Add(new MdInline(imageText, MdInlineKind.Image, imageUrl));
                i = imageEnd;
                continue;
            }

            if (c == '[' && MarkdownParser.TryParseLink(text, i, out string linkText, out string linkUrl, out int end))
            {
                FlushPlain();
                runs.Add(new MdInline(linkText, MdInlineKind.Link, linkUrl));
                i = end;
                continue;
            }

            if (c == '`')
            {
                int close = text.IndexOf('`', i + 1);
                // The close must lie beyond the next character, so an empty pair of backticks
                // stays literal text. There is no multi-backtick delimiter support.
                if (close > i + 1)
                {
                    FlushPlain();
                    runs.Add(new MdInline(text.Substring(i + 1, close - i - 1), MdInlineKind.Code));
                    i = close + 1;
                    continue;
                }
            }

            (string marker, MdInlineKind kind)? emphasis = MarkdownParser.MarkerAt(text, i);
            if (emphasis is { } pair)
            {
                int open = i + pair.marker.Length;
                // The closing marker is the next identical marker string, so `*a **b** c*` closes
                // at the first `*` inside `**`.
                int close = text.IndexOf(pair.marker, open, StringComparison.Ordinal);
                // An underscore followed by a letter or digit is inside a word, so it does not close.
                while (pair.marker[0] == '_' && close > 0 && close + pair.marker.Length < text.Length && char.IsLetterOrDigit(text[close + pair.marker.Length]))
                {
                    close = text.IndexOf(pair.marker, close + 1, StringComparison.Ordinal);
                }
                if (close > open)
                {
                    FlushPlain();
                    string inner = text.Substring(open, close - open);

                    // Emphasis may contain inline formatting, so its content is parsed again.
                    IReadOnlyList<MdInline> innerRuns = ParseInlines(inner);
                    runs.Add(new MdInline(inner, pair.kind, null, innerRuns));
                    i = close + pair.marker.Length;
                    continue;
                }
            }

            // An unmatched marker is kept one character at a time. The next character is then
            // tried again, so an unclosed `**` may still open single-marker italic.
            plain.Append(c);
            i++;
        }

        FlushPlain();
        return runs;
    }

    static bool TryParseLink(string s, int bracket, out string text, out string url, out int end)
    {
        text = url = string.Empty;
        end = bracket;
        // The first ']' and the first ')' after it delimit the link, and nested brackets are not
        // balanced. In `[a](b)`, the text is "a" and the url is "b".
        int closeBracket = s.IndexOf(']', bracket + 1);
        if (closeBracket < 0 || closeBracket + 1 >= s.Length || s[closeBracket + 1] != '(')
        {
            return false;
        }

        int closeParen = s.IndexOf(')', closeBracket + 2);
        if (closeParen < 0)
        {
            return false;
        }

        text = s[(bracket + 1)..closeBracket];

        url = s[(closeBracket + 2)..closeParen].Trim();
        // This is the index just past ')', where inline scanning resumes.
        end = closeParen + 1;
        return true;
    }

    // Longest marker first, so "***" / "___" is bold-italic rather than bold followed by italic.
    static (string Marker, MdInlineKind Kind)? MarkerAt(string s, int i)
    {
        char c = s[i];
        // '~' needs a double tilde, so a single '~' returns null and stays plain text.
        return c switch
        {
            '~' when s.AsSpan(i).StartsWith("~~") => ("~~", MdInlineKind.Strike),
            '*' => s.AsSpan(i).StartsWith("***") ? ("***", MdInlineKind.BoldItalic) :
                   s.AsSpan(i).StartsWith("**") ? ("**", MdInlineKind.Bold) : ("*", MdInlineKind.Italic),
            '_' when i == 0 || !char.IsLetterOrDigit(s[i - 1]) => s.AsSpan(i).StartsWith("___") ? ("___", MdInlineKind.BoldItalic) :
                   s.AsSpan(i).StartsWith("__") ? ("__", MdInlineKind.Bold) : ("_", MdInlineKind.Italic),
            _ => null,
        };
    }
}
