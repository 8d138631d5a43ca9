/*
 * Appends each call's JSON arguments, stamped with the current UTC time, as one element of a JSON
 * array kept in a file that the tool context resolves, and reports how many entries the array then
 * holds. Each call reads the whole file, appends one entry and rewrites the whole file, so entries
 * accumulate across calls that share a working folder.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelteRa.Assessment.Orchestration.Tools;

/// <summary>
/// Records abnormal inputs into the single well-known file inconsistencies.json
/// (in the working folder, like every other tool's outputs), so a human can
/// review and the agent can consult them later.
/// </summary>
public sealed class RecordInconsistencyTool : IAssessmentTool
{
    private const string FileName = "inconsistencies.json";

    public string Name => "record_inconsistency";

    public string Description =>
        "Record an unresolved ambiguity or conflict into inconsistencies.json so it is surfaced "
        + "for human review rather than silently guessed. Provide a 'kind' (e.g. parse_ambiguity, "
        + "field_type_mismatch, source_conflict) plus any descriptive fields.";

    public string ParametersSchema => """
        {
          "type": "object",
          "properties": {
            "kind": { "type": "string", "description": "Category, e.g. \"parse_ambiguity\"." },
            "designator": { "type": "string" },
            "field": { "type": "string" },
            "detail": { "type": "string", "description": "Human-readable description of the ambiguity." },
            "action_required": { "type": "string" }
          },
          "required": ["kind", "detail"]
        }
        """;

    public Task<string> ExecuteAsync(string argumentsJson, ToolContext context, CancellationToken cancellationToken = default)
    {
        var args = JsonNode.Parse(argumentsJson)!.AsObject();
        // Only 'kind' is checked here; every other field, including ones outside the schema, is
        // stored exactly as passed.
        if (args["kind"] == null)
        {
            throw new ArgumentException("record_inconsistency: missing 'kind'.");
        }
        // The round-trip "o" format keeps fractional seconds and the offset, and any 'recorded_at'
        // passed in is overwritten.
        args["recorded_at"] = DateTimeOffset.UtcNow.ToString("o");

        var path = context.Resolve(FileName);
        // A missing file, or one holding the JSON literal null, starts a new array, while content
        // that parses to a non-array makes AsArray throw.
        var list = File.Exists(path)
            ? JsonNode.Parse(File.ReadAllText(path))?.AsArray() ?? new JsonArray()
            : new JsonArray();
        list.Add(args);
        File.WriteAllText(path, list.ToJsonString());

        // The total counts entries after the append, so a file that held 2 entries reports 3.
        return Task.FromResult(JsonSerializer.Serialize(new { ok = true, file = FileName, total = list.Count }));
    }
}
