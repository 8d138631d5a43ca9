using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace PelteRa.Assessment.Core.StructuredDocuments;

/// <summary>
/// Parses a structured document into a normalised snapshot. Each attribute is
/// typed by name from the file's own <c>Configuration</c>. <c>Boolean</c> and
/// <c>Selection</c> attributes keep their value.
/// </summary>
public static class StrDocModel
{
    /// <summary>
    /// Parse an STRC-RADEF (or similar <c>&lt;Root&gt;&lt;Item …&gt;</c>) document
    /// into its normalised snapshot.
    /// </summary>
    public static StrDocSnapshot Parse(string xml) =>
        Parse(XDocument.Parse(xml));

    /// <summary>
    /// Parse an STRC-RADEF (or similar <c>&lt;Root&gt;&lt;Item …&gt;</c>) file
    /// into its normalised snapshot.
    /// </summary>
    public static StrDocSnapshot ParseFile(string path) =>
        Parse(XDocument.Load(path));

    internal static StrDocSnapshot Parse(XDocument doc)
    {
        XElement? root = doc.Root;
        if (root is null)
            return new StrDocSnapshot(null, Array.Empty<StrDocItem>());

        string? id = (string?)root.Attribute("id");
        Dictionary<string, string> attrTypes = ReadAttributeTypes(root);
        Dictionary<string, Dictionary<string, string>> choices = ReadChoices(root);

        var items = new List<StrDocItem>();
        var position = 0;
        foreach (XElement item in root.Elements("Item"))
        {
            // An item with no id gets "reqid:…" or "pos:N" instead. N counts every Item element
            // before it, whether or not it has an id, so these ids change when items are added or
            // reordered.
            string itemId = (string?)item.Attribute("id") ?? SyntheticId(item, position);
            string itemType = (string?)item.Attribute("type") ?? string.Empty;
            var attrs = new List<StrDocAttribute>();
            foreach (XElement attr in item.Elements("Attribute"))
            {
                string? name = (string?)attr.Attribute("name");
                // An Attribute with no name is dropped from the snapshot.
                if (name is null) continue;
                // A name that the Configuration does not declare is read as PlainText. The lookup
                // is ordinal, so a name that differs only in case is treated as undeclared.
                string type = attrTypes.TryGetValue(name, out string? declared) ? declared : "PlainText";
                attrs.Add(new StrDocAttribute(name, type, Normalise(attr, type, choices.GetValueOrDefault(name))));
            }
            items.Add(new StrDocItem(itemId, itemType, attrs));
            position++;
        }
        return new StrDocSnapshot(id, items);
    }

    /// <summary>Stub id for an <c>Item</c> without an <c>id</c>: by ReqID when present, else by position.</summary>
    private static string SyntheticId(XElement item, int index)
    {
        // ReqID is matched ignoring case here, although attribute names are compared by ordinal
        // everywhere else.
        XElement? reqAttr = item.Elements("Attribute")
            .FirstOrDefault(a => string.Equals((string?)a.Attribute("name"), "ReqID", StringComparison.OrdinalIgnoreCase));
        string? req = reqAttr?.Element("Value")?.Value ?? (string?)reqAttr?.Attribute("value");
        return string.IsNullOrWhiteSpace(req) ? $"pos:{index}" : "reqid:" + req.Trim();
    }

    /// <summary>One attribute value as a canonical string: locale-independent invariant number, choice NAMES not ids, RichText flattened.</summary>
    internal static string Normalise(XElement attr, string type, IReadOnlyDictionary<string, string>? choices)
    {
        switch (type)
        {
            case "Boolean":
                // Anything other than "true", in any case, counts as false, including a missing
                // value.
                return string.Equals((string?)attr.Attribute("value"), "true", StringComparison.OrdinalIgnoreCase) ? "true" : "false";
            case "Integer":
                // Integers are trimmed but not parsed, so "007" and "7" stay different.
                return ((string?)attr.Attribute("value") ?? string.Empty).Trim();
            case "Real":
            {
                string raw = (string?)attr.Attribute("value") ?? string.Empty;
                // Reals are re-rendered with the invariant culture, so "1.50" and "1.5" compare
                // equal. A value that does not parse stays as its trimmed text.
                return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)
                    ? d.ToString(CultureInfo.InvariantCulture)
                    : raw.Trim();
            }
            case "Selection":
            {
                // The persisted VALUE is comma-joined choice ids.
                string raw = (string?)attr.Attribute("value") ?? string.Empty;
                if (raw.Length == 0) return string.Empty;
                IEnumerable<string> names = raw
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(id => choices is not null && choices.TryGetValue(id, out string? name) ? name : id);
                return string.Join(", ", names);
            }
            case "RichText":
            {
                // The value flattened to its text: <Paragraph> separated by "\n".
                XElement? value = attr.Element("Value");
                if (value is null) return string.Empty;
                List<XElement> paragraphs = value.Descendants("Paragraph").ToList();
                // When the value has no Paragraph elements, all of its text is joined with no
                // separators.
                return paragraphs.Count > 0
                    ? string.Join("\n", paragraphs.Select(p => p.Value))
                    : value.Value;
            }
            case "PlainText":
            default:
            {
                return attr.Element("Value")?.Value ?? string.Empty;
            }
        }
    }

    /// <summary>Declared type by attribute name from <c>Configuration/ItemType/AttributeDef</c>; a later definition overrides an earlier one, <c>PlainText</c> by default.</summary>
    internal static Dictionary<string, string> ReadAttributeTypes(XElement root)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (XElement def in (root.Element("Configuration")?.Elements("ItemType")
                                  ?? Enumerable.Empty<XElement>())
                                 .SelectMany(it => it.Elements("AttributeDef")))
        {
            string? name = (string?)def.Attribute("name");
            if (name is not null)
                map[name] = (string?)def.Attribute("type") ?? "PlainText";
        }

        return map;
    }

    /// <summary>Selection-attribute id→name lookup; a later definition overrides an earlier one.</summary>
    internal static Dictionary<string, Dictionary<string, string>> ReadChoices(XElement root)
    {
        var map = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        foreach (XElement def in (root.Element("Configuration")?.Elements("ItemType")
                                  ?? Enumerable.Empty<XElement>())
                                 .SelectMany(it => it.Elements("AttributeDef")))
        {
            if ((string?)def.Attribute("type") != "Selection") continue;
            string? name = (string?)def.Attribute("name");
            if (name is null) continue;

            var byId = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (XElement choice in def.Descendants("Choice"))
            {
                string? id = (string?)choice.Attribute("id");
                string? choiceName = (string?)choice.Attribute("name");
                if (id is not null && choiceName is not null)
                    byId[id] = choiceName;
            }
            // A later Selection definition replaces the whole choice map of the same name; its
            // choices are not merged with the earlier ones.
            map[name] = byId;
        }
        return map;
    }
}

/// <summary>
/// Item-level patching at the XML-document level.
/// </summary>
public static class StrDocPatch
{
    /// <summary>
    /// Replace (or add) the <c>&lt;Item&gt;</c> with <paramref name="itemId"/> in
    /// <paramref name="targetXml"/> with a verbatim copy of the same element out
    /// of <paramref name="sourceXml"/>, returning the target document re-serialised.
    /// </summary>
    /// <param name="targetXml">The document the edit is applied to.</param>
    /// <param name="sourceXml">The document the item is copied from.</param>
    /// <param name="itemId">The id of the item to copy.</param>
    /// <remarks>
    /// Every other item of <paramref name="targetXml"/> is left as it is. When
    /// <paramref name="sourceXml"/> has no such item, <paramref name="targetXml"/>
    /// is returned unchanged.
    /// </remarks>
    public static string ApplyItem(string targetXml, string sourceXml, string itemId)
    {
        XDocument doc = XDocument.Parse(targetXml);
        // The source is parsed in full even when the target already has the item, so malformed
        // source XML throws.
        XElement? moved = FindItem(XDocument.Parse(sourceXml), itemId);
        if (moved is null)
            return targetXml; // nothing to move — return the target unchanged

        XElement? existing = FindItem(doc, itemId);
        if (existing is not null)
            existing.ReplaceWith(new XElement(moved));
        else
            doc.Root!.Add(new XElement(moved));

        return Serialize(doc);
    }

    /// <summary>Remove the <c>&lt;Item&gt;</c> with <paramref name="itemId"/> from the target document.</summary>
    public static string RemoveItem(string targetXml, string itemId)
    {
        XDocument doc = XDocument.Parse(targetXml);
        // Serialises the document even when no item matched, so the result can differ in
        // formatting from the input.
        FindItem(doc, itemId)?.Remove();
        return Serialize(doc);
    }

    private static XElement? FindItem(XDocument doc, string itemId)
    {
        XElement? root = doc.Root;
        return root is null
            ? null
            : root.Elements("Item")
                .FirstOrDefault(it => string.Equals((string?)it.Attribute("id"), itemId, StringComparison.Ordinal));
    }

    /// <summary>Pretty-print, prefixed with a UTF-8 XML declaration.</summary>
    private static string Serialize(XDocument doc)
    {
        var sb = new StringBuilder();
        var settings = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true };
        using (XmlWriter writer = XmlWriter.Create(sb, settings))
            doc.Save(writer);

        // The declaration is written by hand with CRLF, because the writer's own declaration would
        // name the StringBuilder's UTF-16 encoding.
        return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" + sb;
    }
}

/// <summary>A run of text carrying one <see cref="DiffOp"/>.</summary>
public sealed record DiffSegment(DiffOp Op, string Text);

/// <summary>
/// Word-granular diff.
/// </summary>
public static class TextDiff
{
    /// <summary>
    /// Diff <paramref name="after"/> against <paramref name="before"/> word by
    /// word, coalescing adjacent segments of the same operation.
    /// </summary>
    public static IReadOnlyList<DiffSegment> Words(string before, string after)
    {
        string[] a = Tokenize(before ?? string.Empty);
        string[] b = Tokenize(after ?? string.Empty);

        // DP table for the longest common token subsequence.
        var lcs = new int[a.Length + 1, b.Length + 1];
        // Fills the table from the end backwards, so lcs[i, j] is the length of the longest common
        // subsequence of a[i..] and b[j..]; row a.Length and column b.Length stay zero.
        for (var i = a.Length - 1; i >= 0; i--)
            for (var j = b.Length - 1; j >= 0; j--)
                lcs[i, j] = a[i] == b[j] ? lcs[i + 1, j + 1] + 1 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);

        var pairs = new List<(DiffOp Op, string Text)>();
        var ai = 0;
        var bi = 0;
        while (ai < a.Length && bi < b.Length)
        {
            if (a[ai] == b[bi])
            {
                pairs.Add((DiffOp.Equal, a[ai]));
                ai++;
                bi++;
            }
            else if (lcs[ai + 1, bi] >= lcs[ai, bi + 1])
            {
                pairs.Add((DiffOp.Delete, a[ai]));
                ai++;
            }
            else
            {
                pairs.Add((DiffOp.Insert, b[bi]));
                bi++;
            }
        }

        while (ai < a.Length) pairs.Add((DiffOp.Delete, a[ai++]));
        while (bi < b.Length) pairs.Add((DiffOp.Insert, b[bi++]));

        var result = new List<DiffSegment>();
        foreach ((DiffOp op, string text) in pairs)
        {
            // Tokens are merged only when they share an operation, so joining the Equal and Delete
            // texts gives back before exactly, and joining the Equal and Insert texts gives back
            // after.
            if (result.Count > 0 && result[result.Count - 1].Op == op)
                result[result.Count - 1] = new DiffSegment(op, result[result.Count - 1].Text + text);
            else
                result.Add(new DiffSegment(op, text));
        }

        return result;
    }

    /// <summary>Whitespace/non-whitespace runs, each kept whole so concatenation reproduces <paramref name="s"/> exactly.</summary>
    private static string[] Tokenize(string s)
    {
        // An empty input gives no tokens, and the other side then comes out entirely as Insert or
        // Delete; two empty inputs give an empty list.
        if (s.Length == 0)
            return Array.Empty<string>();

        var tokens = new List<string>();
        var start = 0;
        while (start < s.Length)
        {
            var end = start;
            bool ws = char.IsWhiteSpace(s[start]);
            // A token is a maximal run of characters that are all whitespace or all not. "ab  c"
            // gives "ab", "  ", "c", so a change in spacing counts as its own token.
            while (end < s.Length && char.IsWhiteSpace(s[end]) == ws)
                end++;
            tokens.Add(s.Substring(start, end - start));
            start = end;
        }

        return tokens.ToArray();
    }
}
