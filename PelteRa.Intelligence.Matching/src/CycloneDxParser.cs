/*
 * Reads CycloneDX SBOM and VEX bodies, in JSON or XML, into the core model. Both entry points send
 * the body through AsJson, so XML is converted and a UTF-8 byte-order mark is dropped before
 * JsonDocument parses it. Walk flattens the component tree depth-first into ComponentRef values.
 * ParseVex reuses that list as a bom-ref lookup and emits one VexAssertion for each affected
 * target of each vulnerability.
 */
using PelteRa.Intelligence.Core.Model;
using System.Text.Json;

namespace PelteRa.Intelligence.Matching;

/// <summary>Parses the CycloneDX JSON subset the workbench exchanges with scanning tools.</summary>
public static class CycloneDxParser
{
    /// <summary>SBOM components, nested components included.</summary>
    public static IReadOnlyList<ComponentRef> ParseSbom(byte[] body)
    {
        using JsonDocument document = JsonDocument.Parse(AsJson(body));
        List<ComponentRef> list = new();
        if (document.RootElement.TryGetProperty("components", out JsonElement components))
        {
            Walk(components, list);
        }
        return list;
    }

    /// <summary>VEX assertions from a CycloneDX VEX document's vulnerabilities + affects.</summary>
    public static IReadOnlyList<VexAssertion> ParseVex(byte[] body)
    {
        using JsonDocument document = JsonDocument.Parse(AsJson(body));
        JsonElement root = document.RootElement;

        // Keyed by ComponentId with ordinal comparison; when two components share an id, the later
        // one in walk order replaces the earlier.
        Dictionary<string, ComponentRef> byRef = new(StringComparer.Ordinal);
        if (root.TryGetProperty("components", out JsonElement components))
        {
            List<ComponentRef> flat = new();
            Walk(components, flat);
            foreach (ComponentRef c in flat)
            {
                byRef[c.ComponentId] = c;
            }
        }

        List<VexAssertion> assertions = new();
        if (!root.TryGetProperty("vulnerabilities", out JsonElement vulns) || vulns.ValueKind != JsonValueKind.Array)
        {
            return assertions;
        }
        foreach (JsonElement v in vulns.EnumerateArray())
        {
            var id = GetString(v, "id");
            // A non-CVE id, such as a GHSA identifier, leaves cveId null, yet the vulnerability
            // still produces assertions.
            var cveId = id is not null && id.StartsWith("CVE-", StringComparison.OrdinalIgnoreCase) ? id : null;

            // When analysis is absent, the out element is default with ValueKind Undefined, so the
            // next three guards yield null and status falls to UnderInvestigation.
            VexStatus status = MapState(v.TryGetProperty("analysis", out JsonElement analysis) ? GetString(analysis, "state") : null);
            var justification = analysis.ValueKind == JsonValueKind.Object ? GetString(analysis, "justification") : null;
            var impactStatement = analysis.ValueKind == JsonValueKind.Object ? GetString(analysis, "detail") : null;
            // Only the first entry of the response array becomes the remediation.
            var remediation = analysis.ValueKind == JsonValueKind.Object
                && analysis.TryGetProperty("response", out var responses)
                && responses.ValueKind == JsonValueKind.Array && responses.GetArrayLength() > 0
                    ? responses[0].GetString()
                    : null;

            if (!v.TryGetProperty("affects", out var affects) || affects.ValueKind != JsonValueKind.Array || affects.GetArrayLength() == 0)
            {
                // A vulnerability with no usable affects list still yields one assertion, with no
                // target reference or component details.
                assertions.Add(new VexAssertion(cveId, null, null, null, null, status,
                    justification, remediation, impactStatement));
                continue;
            }
            foreach (JsonElement target in affects.EnumerateArray())
            {
                var targetRef = GetString(target, "ref");
                // A ref not found among the walked components keeps its text, but CPE, purl and
                // version stay null.
                ComponentRef? comp = targetRef is not null && byRef.TryGetValue(targetRef, out ComponentRef? known) ? known : null;
                assertions.Add(new VexAssertion(cveId, targetRef, comp?.Cpe, comp?.Purl, comp?.Version,
                    status, justification, remediation, impactStatement));
            }
        }
        return assertions;
    }

    private static byte[] AsJson(byte[] body) => CycloneDxXml.LooksLikeCycloneDxXml(body)
        ? CycloneDxXml.ToJsonBytes(body)
        : body is [0xEF, 0xBB, 0xBF, ..] ? body[3..] : body;

    private static void Walk(JsonElement components, List<ComponentRef> list)
    {
        if (components.ValueKind != JsonValueKind.Array)
        {
            return;
        }
        foreach (JsonElement c in components.EnumerateArray())
        {
            var purl = GetString(c, "purl");
            var name = GetString(c, "name");
            // The id falls back from bom-ref to purl to name; a component with none of these gets
            // a fresh GUID, which no VEX ref can match and which changes on every parse.
            var bomRef = GetString(c, "bom-ref") ?? purl ?? name ?? Guid.NewGuid().ToString("N");
            list.Add(new ComponentRef
            {
                ComponentId = bomRef,
                DisplayName = name,
                Purl = purl,
                Cpe = GetString(c, "cpe"),
                Version = GetString(c, "version"),
            });
            // Children are appended right after their parent, so the list is in pre-order.
            if (c.TryGetProperty("components", out JsonElement nested))
            {
                Walk(nested, list);
            }
        }
    }

    /// <summary>
    /// Case is ignored, so "Not_Affected" maps to NotAffected; a null, empty or unlisted state such
    /// as "in_triage" becomes UnderInvestigation.
    /// </summary>
    private static VexStatus MapState(string? state) => (state ?? string.Empty).ToLowerInvariant() switch
    {
        "not_affected" or "false_positive" => VexStatus.NotAffected,
        "resolved" or "resolved_with_pedigree" => VexStatus.Fixed,
        "exploitable" => VexStatus.Affected,
        _ => VexStatus.UnderInvestigation,
    };

    /// <summary>
    /// Returns null unless e is an object and the property is a JSON string, so a numeric version
    /// reads as null.
    /// </summary>
    private static string? GetString(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out JsonElement p) && p.ValueKind == JsonValueKind.String
            ? p.GetString()
            : null;
}
