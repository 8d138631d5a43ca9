/*
 * Turns the agent's JSON arguments into a list of Observation records and hands them, with the
 * field name and optional designator, to SourceAuthority.ResolveConflict. The tool does no ranking
 * of its own: which observation wins is decided entirely by that call, and whatever it returns is
 * serialized as the tool's result.
 */
using System.Text.Json.Nodes;
using PelteRa.Assessment.Core.Sources;

namespace PelteRa.Assessment.Orchestration.Tools;

/// <summary>
/// Resolution of a field whose value is contested across user-supplied and web evidence,
/// under the source-authority policy. Pure lookup; the agent passes the observations it
/// gathered, both those taken from the user's own documents (BOM/schematic) and those
/// that came from the web, and the tool decides the winner. Input:
/// {"field":"Package","observations":[{"source":"user:BOM","value":"SOT-23"},
/// {"source":"https://ti.com/...","value":"SOT-23","manufacturer_match":true}],
/// "designator":"U1"[optional]}.
/// </summary>
public sealed class ResolveConflictTool : IAssessmentTool
{
    public string Name => "resolve_conflict";

    public string Description =>
        "Resolve a field whose value is contested across user-supplied and web evidence, per "
        + "the source-authority policy: user-supplied values are authoritative; if the user is "
        + "silent, the highest web tier with observations decides (T1 manufacturer/standards > "
        + "T2 distributor > T3 aggregator > T4 forum/wiki). Returns the chosen value, the "
        + "resolution kind, and the evidence trail.";

    public string ParametersSchema => """
        {
          "type": "object",
          "properties": {
            "field": { "type": "string", "description": "Field name in contest, e.g. \"Package\"." },
            "designator": { "type": "string", "description": "Component designator, optional." },
            "observations": {
              "type": "array",
              "items": {
                "type": "object",
                "properties": {
                  "source": { "type": "string", "description": "\"user:BOM\"/\"user:schematic\" for user data, or a URL for web evidence." },
                  "value": { "type": "string" },
                  "observed_at": { "type": "string" },
                  "manufacturer_match": { "type": "boolean" }
                },
                "required": ["source", "value"]
              }
            }
          },
          "required": ["field", "observations"]
        }
        """;

    public Task<string> ExecuteAsync(string argumentsJson, ToolContext context, CancellationToken cancellationToken = default)
    {
        var args = JsonNode.Parse(argumentsJson)!.AsObject();
        // A missing or JSON-null 'field' throws ArgumentException, and a non-string value makes
        // the cast throw.
        var field = (string?)args["field"] ?? throw new ArgumentException("resolve_conflict: missing 'field'.");
        // The designator stays null when absent and is passed through unchanged.
        var designator = (string?)args["designator"];

        var observations = new List<Observation>();
        // If 'observations' is missing or not an array, the list stays empty and resolution still
        // runs with no observations.
        if (args["observations"] is JsonArray obsArr)
        {
            foreach (var node in obsArr)
            {
                // A JSON null element or a non-object element throws here, aborting the whole
                // call.
                var o = node!.AsObject();
                // A missing source or value becomes an empty string rather than null, and
                // ManufacturerMatch is true only for a JSON boolean true, so "true" as a string,
                // 1, or an absent flag all give false.
                observations.Add(new Observation(
                    Source: (string?)o["source"] ?? "",
                    Value: (string?)o["value"] ?? "",
                    ObservedAt: (string?)o["observed_at"],
                    ManufacturerMatch: o["manufacturer_match"] is JsonValue mv
                                       && mv.TryGetValue<bool>(out var mm) && mm));
            }
        }

        var resolution = SourceAuthority.ResolveConflict(field, observations, designator);
        // Default serializer options are used, so property names keep the casing of the resolution
        // type's members.
        return Task.FromResult(System.Text.Json.JsonSerializer.Serialize(resolution));
    }
}
