using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;

namespace PelteRa.Intelligence.Matching;

/// <summary>
/// CycloneDX XML normalised to the JSON model before any Matching pass touches it.
///
/// A real SBOM file arrives in either encoding. Normalising at the one place every SBOM passes
/// through keeps the encoding out of every later pass.
///
/// The conversion is structural, reading the CycloneDX 1.4–1.6 schema. Every XML element
/// becomes a JSON property of the same name, and repeated elements — which XML cannot
/// express natively — are wrapped in the array the wrapping element implies. The
/// <c>Wrappers</c> table <i>is</i> the schema knowledge: a container's children become an
/// array only when they are all the item elements that container names.
/// </summary>
public static class CycloneDxXml
{
    /// <summary>The namespace every supported specification version shares.</summary>
    private const string NamespacePrefix = "http://cyclonedx.org/schema/bom/";

    /// <summary>
    /// Element → item elements, as each container appears in the 1.4–1.6 schema. An empty
    /// entry names a container that is never collapsed into an array.
    /// </summary>
    private static readonly Dictionary<string, string[]> Wrappers = new(StringComparer.Ordinal)
    {
        ["components"] = ["component"],
        ["services"] = ["service"],
        ["dependencies"] = ["dependency"],
        ["vulnerabilities"] = ["vulnerability"],
        ["hashes"] = ["hash"],
        ["licenses"] = ["license", "expression"],
        ["externalReferences"] = ["reference"],
        ["properties"] = ["property"],
        ["tools"] = ["tool"],
        ["authors"] = ["author"],
        ["affects"] = ["target"],
        ["ratings"] = ["rating"],
        ["advisories"] = ["advisory"],
        ["cwes"] = ["cwe"],
        ["versions"] = ["version"],
        ["compositions"] = ["composition"],
        ["annotations"] = ["annotation"],
        ["references"] = ["reference"],
        ["notes"] = ["note"],
        ["contacts"] = ["contact"],
        ["responses"] = ["response"],
        ["assemblies"] = ["assembly"],
        ["subjects"] = ["subject"],
        ["urls"] = ["url"],
        ["pedigree"] = [],
    };

    /// <summary>
    /// Wrapper element → the JSON key it becomes. The XML <c>responses</c> list is written
    /// as <c>response</c> in JSON.
    /// </summary>
    private static readonly Dictionary<string, string> RenamedKeys = new(StringComparer.Ordinal)
    {
        ["responses"] = "response",
    };

    /// <summary>Leaf elements that carry their text as a property rather than a child value.</summary>
    private static readonly Dictionary<string, string> TextKeys = new(StringComparer.Ordinal)
    {
        ["hash"] = "content",
        ["property"] = "value",
    };

    /// <summary>Whether the body opens with a CycloneDX element of any supported version.</summary>
    public static bool LooksLikeCycloneDxXml(byte[] body)
    {
        // Bodies shorter than 16 bytes are never treated as XML.
        if (body == null || body.Length < 16)
        {
            return false;
        }

        // Only the first 4096 bytes are checked, so a root element or namespace that appears later
        // is not detected.
        var prefix = Encoding.UTF8.GetString(body, 0, Math.Min(body.Length, 4096)).TrimStart('\uFEFF');
        var open = prefix.IndexOf('<');
        // Anything but whitespace before the first tag means this is not an XML document.
        if (open < 0 || prefix.AsSpan(0, open).Trim().Length > 0)
        {
            return false;
        }
        // Both checks are plain substring matches; IsCycloneDx does the actual parse.
        return prefix.Contains("<bom", StringComparison.Ordinal)
            && prefix.Contains(NamespacePrefix, StringComparison.Ordinal);
    }

    /// <summary>True only when the document parses and names the CycloneDX root in its namespace.</summary>
    public static bool IsCycloneDx(byte[] body)
    {
        if (!LooksLikeCycloneDxXml(body))
        {
            return false;
        }
        try
        {
            var root = Load(body).Root;
            return root is not null
                && root.Name.LocalName == "bom"
                && root.Name.NamespaceName.StartsWith(NamespacePrefix, StringComparison.Ordinal);
        }
        catch (Exception)
        {
            // Any load failure, including a prohibited DTD, is reported as not CycloneDX instead
            // of being thrown.
            return false; // not well-formed — leave it to the caller's own malformed diagnostic
        }
    }

    /// <summary>The document as the JSON object the rest of the codec reads.</summary>
    public static string ToJson(byte[] xml)
    {
        // Load can throw XmlException, and the overload below throws FormatException for a root
        // that is not bom.
        var node = ToJson(Load(xml));
        using var stream = new MemoryStream();
        // The writer has to be disposed, which flushes it, before the stream is read below.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            node.WriteTo(writer);
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary><see cref="ToJson(byte[])"/> as UTF-8 bytes, for the Matching passes that read a body.</summary>
    public static byte[] ToJsonBytes(byte[] xml) => Encoding.UTF8.GetBytes(ToJson(xml));

    /// <summary>The document as it would read in CycloneDX JSON.</summary>
    public static JsonObject ToJson(XDocument document)
    {
        var root = document.Root ?? throw new FormatException("Empty XML document.");
        if (root.Name.LocalName != "bom")
        {
            throw new FormatException($"Not a CycloneDX BOM (root element is '{root.Name.LocalName}').");
        }

        // Envelope attributes first, then the children in document order. JsonObject.ToJsonString
        // keeps insertion order, so the reassembled envelope reads the way the file did —
        // bomFormat, specVersion, serialNumber, version, then the sections.
        var envelope = new JsonObject
        {
            ["bomFormat"] = "CycloneDX",
            ["specVersion"] = SpecVersionOf(root.Name.NamespaceName),
        };
        // An empty serialNumber attribute is still copied, since only a missing attribute gives
        // null.
        if (root.Attribute("serialNumber")?.Value is { } serialNumber)
        {
            envelope["serialNumber"] = serialNumber;
        }
        if (root.Attribute("version")?.Value is { } version)
        {
            // A version attribute that is not an integer becomes 1 instead of failing.
            envelope["version"] = int.TryParse(version, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
                ? n
                : 1;
        }
        foreach (var child in root.Elements())
        {
            // Children with the same element name write to the same key, so the last one wins at
            // the root.
            envelope[KeyOf(child)] = Convert(child);
        }
        return envelope;
    }

    private static XDocument Load(byte[] body)
    {
        using var stream = new MemoryStream(body);
        // DTDs and external entities are refused — the document is data, not a machine to run against.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        using var reader = XmlReader.Create(stream, settings);
        // LoadOptions.None drops insignificant whitespace, so text values come only from the
        // elements' own content.
        return XDocument.Load(reader, LoadOptions.None);
    }

    /// <summary><c>http://cyclonedx.org/schema/bom/1.6</c> → <c>"1.6"</c>. An unknown namespace
    /// falls back to 1.5.</summary>
    private static string SpecVersionOf(string ns)
        => ns.StartsWith(NamespacePrefix, StringComparison.Ordinal)
            ? ns[NamespacePrefix.Length..].Trim('/')
            : "1.5";

    private static string KeyOf(XElement element)
        => RenamedKeys.TryGetValue(element.Name.LocalName, out var key) ? key : element.Name.LocalName;

    /// <summary>
    /// A data element: repeated siblings collapse into the array their container implies,
    /// attributes are kept rather than dropped (a <c>&lt;reference&gt;</c> that carries its
    /// part in an attribute must not lose it), and an element with neither children nor
    /// attributes reads as its trimmed text.
    /// </summary>
    private static JsonNode? Convert(XElement element)
    {
        var name = element.Name.LocalName;
        var children = element.Elements().ToList();

        // A container becomes an array only if every child is one of its item names; a single
        // foreign child makes the whole element go to the object path below. An empty container
        // is an empty array, but one holding only text (a pedigree's <notes>) keeps its text.
        if (Wrappers.TryGetValue(name, out var items) && items.Length > 0
            && (children.Count > 0 || string.IsNullOrWhiteSpace(element.Value))
            && children.All(c => items.Contains(c.Name.LocalName, StringComparer.Ordinal)))
        {
            var array = new JsonArray();
            foreach (var child in children)
            {
                array.Add(ConvertItem(name, child));
            }
            return array;
        }

        if (children.Count == 0)
        {
            // For a leaf element this is its own text; trimming means text that is only whitespace
            // counts as empty.
            var text = element.Value.Trim();
            var attributes = element.Attributes().Where(a => !a.IsNamespaceDeclaration).ToList();
            if (attributes.Count == 0)
            {
                return ScalarOf(name, text);
            }
            var obj = new JsonObject();
            foreach (var attribute in attributes)
            {
                // Attributes are keyed by local name, so two attributes with the same local name
                // in different namespaces collide and the last one wins.
                obj[attribute.Name.LocalName] = attribute.Value;
            }
            if (text.Length > 0)
            {
                // Text beside attributes goes under "value", except hash text goes under "content"
                // and property text under "value", which is what DeriveHashes reads.
                obj[TextKeys.TryGetValue(name, out var textKey) ? textKey : "value"] = text;
            }
            return obj;
        }

        var parent = new JsonObject();
        foreach (var attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration))
        {
            parent[attribute.Name.LocalName] = attribute.Value;
        }
        // Grouping follows each name's first appearance, so interleaved siblings are regrouped
        // instead of kept in document order.
        foreach (var group in children.GroupBy(c => c.Name.LocalName, StringComparer.Ordinal))
        {
            var key = RenamedKeys.TryGetValue(group.Key, out var renamed) ? renamed : group.Key;
            var many = group.ToList();
            if (many.Count == 1)
            {
                // A lone child stays a single value, so the same element can come out as an object
                // in one document and an array in another.
                parent[key] = Convert(many[0]);
            }
            else
            {
                // Repeated at the same level without a wrapper the spec knows — keep them all
                // rather than silently discarding the tail.
                var array = new JsonArray();
                foreach (var child in many)
                {
                    array.Add(Convert(child));
                }
                parent[key] = array;
            }
        }
        return parent;
    }

    /// <summary>An item inside a wrapper — which, for licences and dependencies, is not just a renamed copy.</summary>
    private static JsonNode? ConvertItem(string wrapper, XElement item)
    {
        switch (wrapper)
        {
            case "licenses" when item.Name.LocalName != "expression":
                // A license item is wrapped under "license", giving {"license": {...}} as
                // DeriveLicense expects.
                return new JsonObject { ["license"] = Convert(item) };

            case "licenses":
                // A bare <expression> becomes an object holding the expression text.
                return new JsonObject { ["expression"] = item.Value.Trim() };

            case "dependencies":
            {
                // <dependency ref="…"><dependency ref="…"/>…</dependency> is a graph edge, and
                // the JSON form writes it as a sibling "dependsOn" array rather than a nesting.
                var node = new JsonObject { ["ref"] = item.Attribute("ref")?.Value ?? string.Empty };
                var dependsOn = new JsonArray();
                foreach (var target in item.Elements().Where(e => e.Name.LocalName == "dependency"))
                {
                    dependsOn.Add(target.Attribute("ref")?.Value ?? string.Empty);
                }
                // A leaf dependency has no dependsOn key at all, not an empty array.
                if (dependsOn.Count > 0)
                {
                    node["dependsOn"] = dependsOn;
                }
                return node;
            }

            default:
                return Convert(item);
        }
    }

    /// <summary>
    /// A <c>&lt;score&gt;</c> that parses becomes a JSON number, as the JSON form writes it.
    /// Everything else stays text.
    /// </summary>
    private static JsonNode? ScalarOf(string name, string text)
    {
        switch (name)
        {
            case "score":
                // A score that does not parse stays text, so a consumer may see either a number or
                // a string.
                return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var score)
                    ? score
                    : text;
            default:
                return text;
        }
    }
}
