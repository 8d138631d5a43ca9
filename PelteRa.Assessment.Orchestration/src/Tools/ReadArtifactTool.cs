/*
 * Reads one artefact that already sits in the working directory and returns it as JSON for the
 * model. The filename goes through ToolContext.Resolve, which keeps only its bare name inside the
 * working directory. Two failure cases are handled differently: a missing or blank filename
 * throws, while a file that does not exist returns a JSON error result. Decoding is handed to
 * AssessmentArtifactJson.Decode, and its kind, count and JSON text are returned together with the
 * filename.
 */
using PelteRa.Assessment.Core;

namespace PelteRa.Assessment.Orchestration.Tools;

/// <summary>
/// Returns the DECODED, editable JSON of an artefact already in the working directory
/// (<c>.sfit</c> / <c>.sfmea</c> / <c>.fta</c>) — the same shape the build_* tools accept.
/// Lets a caller inspect and then edit (and re-save via build_*) that one artefact.
/// </summary>
public sealed class ReadArtifactTool : IAssessmentTool
{
    public string Name => "read_artifact";

    public string Description =>
        "Read an existing assessment artefact (.sfit, .sfmea or .fta) from the working directory and return its decoded, editable JSON — the same shape build_sfit/build_fmea/build_fta accept. Use this to inspect the current content before changing it; then re-emit the edited whole via the matching build_* tool (build_sfit with \"overwrite\": true) using the SAME filename.";

    public string ParametersSchema => """
        {
          "type": "object",
          "properties": {
            "filename": { "type": "string", "description": "Artefact file name in the working directory, e.g. \"assessment.sfmea\" (a bare name; no folders)." }
          },
          "required": ["filename"]
        }
        """;

    public Task<string> ExecuteAsync(string argumentsJson, ToolContext context, CancellationToken cancellationToken = default)
    {
        using var args = System.Text.Json.JsonDocument.Parse(argumentsJson);
        // A filename that is present but not a JSON string, such as a number or null, is treated
        // the same as an absent one.
        string? fileName = args.RootElement.TryGetProperty("filename", out var fn) && fn.ValueKind == System.Text.Json.JsonValueKind.String
            ? fn.GetString()
            : null;
        // Empty or whitespace names throw, so the caller gets an exception instead of the JSON
        // error result used below for a file that is not there.
        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new ArgumentException("read_artifact requires a \"filename\" (e.g. \"assessment.sfmea\").");
        }

        var path = context.Resolve(fileName);
        // An absent file returns a normal result carrying an "error" field, so the run continues
        // and the model can build the artefact first.
        if (!File.Exists(path))
        {
            return Task.FromResult(System.Text.Json.JsonSerializer.Serialize(new
            {
                file = fileName,
                error = "No artefact named '" + fileName + "' exists in the working directory yet."
            }, ToolJson.Options));
        }

        var decoded = AssessmentArtifactJson.Decode(path);
        // rowOrComponentCount carries decoded.Count whatever the kind is, so its meaning depends
        // on the "kind" value.
        return Task.FromResult(System.Text.Json.JsonSerializer.Serialize(new
        {
            file = fileName,
            kind = decoded.Kind,
            rowOrComponentCount = decoded.Count,
            json = decoded.Json
        }, ToolJson.Options));
    }
}
