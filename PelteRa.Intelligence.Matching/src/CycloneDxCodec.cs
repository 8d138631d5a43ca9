using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelteRa.Intelligence.Matching;

/// <summary>
/// JSON-preserving split/recombine for a CycloneDX SBOM, so an edited BOM can be saved back
/// while everything the envelope does not name — compositions, dependency graphs, custom properties,
/// and every unknown field on a component — survives the round-trip.
///
/// <para>A typed model cannot serve this: <c>System.Text.Json</c> DOM mutation is in-place, so the
/// unknown fields ride along untouched, and only the writable fields are reassembled.</para>
/// </summary>
public static class CycloneDxCodec
{
    private static readonly JsonSerializerOptions s_indented = new() { WriteIndented = true };
    /// <summary>
    /// Only these keys are copied into an entry and written back on reassembly; any other component
    /// field lives solely in the entry's Json and reaches the output unchanged.
    /// </summary>
    private static readonly string[] WritableFields =
        ["type", "bom-ref", "name", "version", "group", "purl", "cpe", "description", "scope"];

    /// <summary>Whether a payload is a CycloneDX BOM, either encoding.</summary>
    public static bool IsCycloneDx(byte[] body)
    {
        // XML is tried first because a JSON parse of an XML body would throw; a body that looks
        // like XML is never retried as JSON.
        if (CycloneDxXml.LooksLikeCycloneDxXml(body))
        {
            return CycloneDxXml.IsCycloneDx(body);
        }
        try
        {
            // A root that is not an object, or a bomFormat that is not the exact string
            // "CycloneDX", gives false rather than throwing.
            return JsonNode.Parse(body is [0xEF, 0xBB, 0xBF, ..] ? body[3..] : body) is JsonObject root
                && root.TryGetPropertyValue("bomFormat", out var fmt)
                && fmt?.GetValue<string>() == "CycloneDX";
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }

    /// <summary>Split a BOM, XML or JSON, into its writable-field model and a preserving envelope.</summary>
    public static CycloneDxSplit Split(byte[] body)
        => Split(CycloneDxXml.LooksLikeCycloneDxXml(body)
            ? CycloneDxXml.ToJson(body)
            : Encoding.UTF8.GetString(body).TrimStart('\uFEFF'));

    public static CycloneDxSplit Split(string json)
    {
        // Input that does not parse throws here; the null-forgiving operator assumes the literal
        // null is never passed.
        var root = JsonNode.Parse(json)!.AsObject();
        var entries = new List<CycloneDxEntry>();
        if (root.TryGetPropertyValue("components", out var node) && node is JsonArray array)
        {
            foreach (var item in array)
            {
                // Array items that are not objects are dropped, so they do not survive a split and
                // reassemble.
                if (item is JsonObject co)
                {
                    entries.Add(EntryFrom(co));
                }
            }
        }
        // The envelope always lacks components, even when the key held something other than an
        // array; that value is lost on reassembly.
        root.Remove("components");
        return new CycloneDxSplit(root.ToJsonString(s_indented), entries);
    }

    /// <summary>
    /// Rebuild a BOM from an envelope and (possibly edited) entries. Each component starts from its
    /// <b>original</b> object, so an attribute that is not a writable field — a custom property, a
    /// vendor extension — is never dropped; only the named fields are overwritten.
    /// </summary>
    public static string Reassemble(CycloneDxSplit split) => Reassemble(split.Envelope, split.Components);

    public static string Reassemble(string envelope, IEnumerable<CycloneDxEntry> components)
    {
        var root = JsonNode.Parse(envelope)!.AsObject();
        var rebuiltComponents = new JsonArray();
        foreach (var entry in components)
        {
            // Each component is rebuilt from its captured original object, so fields outside
            // WritableFields come back as they were.
            var co = JsonNode.Parse(entry.Json)!.AsObject();
            Apply(co, "type", entry.Type);
            Apply(co, "bom-ref", entry.BomRef);
            Apply(co, "name", entry.Name);
            Apply(co, "version", entry.Version);
            Apply(co, "group", entry.Group);
            Apply(co, "purl", entry.Purl);
            Apply(co, "cpe", entry.Cpe);
            Apply(co, "description", entry.Description);
            Apply(co, "scope", entry.Scope);
            rebuiltComponents.Add(co);
        }
        // Reassembled components are written last; a BOM that had components earlier in its key
        // order ends with them instead.
        root["components"] = rebuiltComponents;
        return root.ToJsonString(s_indented);
    }

    public static byte[] ReassembleBytes(string envelope, IEnumerable<CycloneDxEntry> components)
        => Encoding.UTF8.GetBytes(Reassemble(envelope, components));

    private static CycloneDxEntry EntryFrom(JsonObject co) => new(
        Json: co.ToJsonString(s_indented),
        Type: Str(co, "type"),
        BomRef: Str(co, "bom-ref"),
        Name: Str(co, "name"),
        Version: Str(co, "version"),
        Group: Str(co, "group"),
        Purl: Str(co, "purl"),
        Cpe: Str(co, "cpe"),
        Description: Str(co, "description"),
        Scope: Str(co, "scope"),
        License: DeriveLicense(co),
        Hashes: DeriveHashes(co));

    /// <summary>Writes a field only when the entry carries a value that differs from the original,
    /// so an empty field never erases what the component already had.</summary>
    private static void Apply(JsonObject co, string key, string? value)
    {
        // A null or empty edit leaves the field alone, so a field can be changed but never cleared
        // through this path.
        if (string.IsNullOrEmpty(value))
        {
            return;
        }
        // An unchanged value is not rewritten, which keeps the original node and its formatting in
        // place.
        if (Str(co, key) == value)
        {
            return;
        }
        co[key] = value;
    }

    /// <summary>
    /// Only string values count; a number or object under the key reads as null.
    /// </summary>
    private static string? Str(JsonObject o, string key)
        => o.TryGetPropertyValue(key, out var n) && n is JsonValue v && v.TryGetValue<string>(out var s)
            ? s
            : null;

    private static string? DeriveLicense(JsonObject co)
    {
        if (!co.TryGetPropertyValue("licenses", out var node) || node is not JsonArray array)
        {
            return null;
        }
        var parts = new List<string>();
        foreach (var item in array)
        {
            if (item is not JsonObject lic)
            {
                continue;
            }
            // An expression entry wins over a license object in the same item, and the item adds
            // nothing more.
            if (lic.TryGetPropertyValue("expression", out var ex) && ex is JsonValue v && v.TryGetValue<string>(out var expr))
            {
                parts.Add(expr);
                continue;
            }
            if (lic.TryGetPropertyValue("license", out var inner) && inner is JsonObject o)
            {
                // A license with neither id nor name adds an empty part, which the join below
                // filters out.
                parts.Add(Str(o, "id") ?? Str(o, "name") ?? string.Empty);
            }
        }
        // If every part was empty the result is an empty string, not null, since the count check
        // runs before filtering.
        return parts.Count > 0 ? string.Join("; ", parts.Where(p => p.Length > 0)) : null;
    }

    private static string? DeriveHashes(JsonObject co)
    {
        if (!co.TryGetPropertyValue("hashes", out var node) || node is not JsonArray array)
        {
            return null;
        }
        var parts = new List<string>();
        foreach (var item in array)
        {
            if (item is not JsonObject h)
            {
                continue;
            }
            var alg = Str(h, "alg");
            var value = Str(h, "content");
            // Hashes missing either alg or content are skipped; each kept one reads as
            // "alg:content", for example "SHA-256:ab12".
            if (alg is not null && value is not null)
            {
                parts.Add(alg + ":" + value);
            }
        }
        return parts.Count > 0 ? string.Join("; ", parts) : null;
    }
}

/// <summary>The SBOM with its components factored out, for a caller to render and edit.</summary>
public sealed record CycloneDxSplit(string Envelope, IReadOnlyList<CycloneDxEntry> Components);

/// <summary>One component: the writable fields as named text, plus the original object they came from.</summary>
public sealed record CycloneDxEntry(
    string Json,
    string? Type,
    string? BomRef,
    string? Name,
    string? Version,
    string? Group,
    string? Purl,
    string? Cpe,
    string? Description,
    string? Scope,
    string? License,
    string? Hashes);
