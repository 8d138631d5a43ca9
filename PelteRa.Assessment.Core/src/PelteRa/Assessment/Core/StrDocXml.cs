using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace PelteRa.Assessment.Core;

/// <summary>
/// STRuctured document XML reader/converter.
///
/// A `.strdoc` / `.strtmpl` sidecar is a STRuctured XML document (see
/// modules-and-interchange.md §7): an optional self-itemizing
/// `<Configuration>` (Items of ItemType → AttributeDef with Choices, defaults,
/// tooltips, formats…) followed by `<Item type>` elements, each holding
/// `<Attribute name><Value>`, where a Value is plain text, a rich-text
/// `<Paragraph style><Run text>`, a Selection id → its labelled choice, or a
/// typed scalar.
///
/// STR-Export emits the generic ItemInfo property bag — string / int / real /
/// bool values, or composite lists the shell joins to text.
/// </summary>
public static class StrDocXml
{
    /// <summary>
    /// One shared options instance, so every output path (including the null-Root case) is indented
    /// the same way.
    /// </summary>
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>Item count of a `.strdoc` (`<Item>` children of the root).</summary>
    public static int ItemCount(string path)
    {
        // Only direct Item children of the root are counted; Items nested inside Configuration or
        // other elements are not.
        var root = XDocument.Load(path).Root;
        return root is null ? 0 : root.Elements("Item").Count();
    }

    /// <summary>
    /// Convert a `.strdoc` / `.strtmpl` XML sidecar to the STR-Import `.json`
    /// shape — `{"items":[{"itemType":…,"attributes":{name:value}}…]}` — where
    /// each value is its typed scalar (bool / number / text) or, for a Selection,
    /// its labelled choice, or, for RichText, its paragraphs joined by a newline
    /// (so STR-Import's `string`-`value` reader maps it to a PlainText) — none of
    /// which the `.json` parser reads back out of nested objects.
    /// </summary>
    public static string ToJson(string path) => ToJson(XDocument.Load(path));

    /// <summary>As <see cref="ToJson(string)"/> but for an already-loaded XML document.</summary>
    internal static string ToJson(XDocument xdoc)
    {
        var items = new JsonArray();
        var root = xdoc.Root;
        if (root is null)
        {
            // A null Root yields an empty sidecar rather than a throw.
            return new JsonObject { ["items"] = items }.ToJsonString(Indented);
        }

        // Definitions are keyed by attribute name alone across all ItemTypes, so when two item
        // types define the same name, the later AttributeDef wins for every item.
        var defs = ReadDefs(root);
        foreach (var itemEl in root.Elements("Item"))
        {
            var attrs = new JsonObject();
            foreach (var attrEl in itemEl.Elements("Attribute"))
            {
                var name = (string?)attrEl.Attribute("name");
                if (name is not null)
                {
                    // A name with no definition is read as PlainText; a repeated Attribute name on
                    // one item overwrites the earlier value.
                    attrs[name] = ReadValue(attrEl, defs.GetValueOrDefault(name, new AttrDef("PlainText", null)));
                }
            }

            // Always carry itemType + attributes.
            var item = new JsonObject
            {
                ["itemType"]   = (string?)itemEl.Attribute("type") ?? string.Empty,
                ["attributes"] = attrs,
            };
            // Level is written only when it parses as an int greater than 1, so level 1, a missing
            // level, or a non-numeric level all leave the key out.
            if (int.TryParse((string?)itemEl.Attribute("level"), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var level) && level > 1)
            {
                item["level"] = level;
            }
            items.Add(item);
        }

        return new JsonObject { ["items"] = items }.ToJsonString(Indented);
    }

    /// AttributeDef Type / Choices per item-type attribute, via each
    /// self-itemizing Configuration → ItemType → AttributeDef, defaulting to
    /// PlainText when a name has no def or there is no Configuration.
    private readonly record struct AttrDef(string Type, IReadOnlyDictionary<string, string>? Choices);

    private static Dictionary<string, AttrDef> ReadDefs(XElement root)
    {
        var defs = new Dictionary<string, AttrDef>(StringComparer.Ordinal);
        // Without a Configuration the map stays empty and every attribute falls back to PlainText.
        if (root.Element("Configuration") is not { } config)
        {
            return defs;
        }
        foreach (var itemType in config.Elements("ItemType"))
        {
            foreach (var ad in itemType.Elements("AttributeDef"))
            {
                var name = (string?)ad.Attribute("name");
                if (name is null)
                {
                    continue;
                }
                // A missing type attribute counts as PlainText.
                var type = (string?)ad.Attribute("type") ?? "PlainText";
                Dictionary<string, string>? choices = null;
                if (type == "Selection")
                {
                    choices = new Dictionary<string, string>(StringComparer.Ordinal);
                    // Descendants rather than Elements, so Choices nested under an intermediate
                    // wrapper are still found.
                    foreach (var ch in ad.Descendants("Choice"))
                    {
                        var id = (string?)ch.Attribute("id");
                        var label = (string?)ch.Attribute("name");
                        // A Choice lacking either id or name is skipped; a duplicate id keeps the
                        // last label.
                        if (id is not null && label is not null)
                        {
                            choices[id] = label;
                        }
                    }
                }
                defs[name] = new AttrDef(type, choices);
            }
        }
        return defs;
    }

    /// <summary>
    /// A typed scalar / resolved label / flattened paragraphs the STR-Import
    /// `.json` parser reads (its `string`-`value` branch, which a dict value
    /// never matches, so a RichText flattens to paragraph text and a Selection
    /// to its labelled choice). A missing Selection or a malformed number
    /// yields null; a missing Value yields an empty string.
    /// </summary>
    private static JsonNode? ReadValue(XElement attr, AttrDef def)
    {
        switch (def.Type)
        {
            case "Boolean":
                // Only a case-insensitive "true" gives true; a missing, empty or any other value
                // gives false, never null.
                return JsonValue.Create(
                    string.Equals((string?)attr.Attribute("value"), "true", StringComparison.OrdinalIgnoreCase));
            case "Integer":
                // int.TryParse uses the current culture and the default integer style, so a value
                // such as "1.0" or one outside the int range yields null.
                if (!int.TryParse((string?)attr.Attribute("value"), out var i))
                {
                    return null;
                }
                return JsonValue.Create(i);
            case "Real":
                // Invariant culture keeps "3.5" reading as 3.5 whatever the machine locale is.
                if (!double.TryParse((string?)attr.Attribute("value"), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var d))
                {
                    return null;
                }
                return JsonValue.Create(d);
            case "Selection":
                // An absent or empty value yields null, not an empty string.
                if ((string?)attr.Attribute("value") is not { Length: > 0 } ids)
                {
                    return null;
                }
                // A multi-select such as "a, b,,c" splits into a, b and c; empty pieces are
                // dropped and whitespace trimmed.
                var parts = ids.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                var labels = parts.Select(id =>
                    def.Choices is not null && def.Choices.TryGetValue(id, out var label) ? label : id);
                // For example, ids "1,3" with choices 1→Low and 3→High give "Low, High".
                return JsonValue.Create(string.Join(", ", labels));
            case "RichText":
                return JsonValue.Create(FlattenRichText(attr.Element("Value")));
            default: // PlainText / Time / MultilineText / String / unknown
                // A missing or empty <Value> yields '' (never null).
                return JsonValue.Create(attr.Element("Value")?.Value ?? string.Empty);
        }
    }

    /// <summary>
    /// STR-Import's `value` reader takes a dict value verbatim (it matches only
    /// `string`), so a RichText is flattened to its paragraphs joined by a
    /// newline; without paragraphs the whole Value text is used.
    /// </summary>
    private static string FlattenRichText(XElement? value)
    {
        if (value is null)
        {
            return string.Empty;
        }
        // Paragraphs are found at any depth; each paragraph's Value concatenates all of its
        // descendant text, Run text included.
        var paragraphs = value.Descendants("Paragraph").ToList();
        return paragraphs.Count > 0
            ? string.Join("\n", paragraphs.Select(p => p.Value))
            : value.Value;
    }
}
