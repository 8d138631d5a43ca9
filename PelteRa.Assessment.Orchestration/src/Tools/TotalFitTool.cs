/*
 * Two read-only tools over an existing .sfit in the working directory, both taking a single
 * "filename" argument that is checked by RequireFilename. total_fit loads the file and recomputes
 * FIT before reading the total and component count. validate_roundtrip loads the file, serialises
 * it, parses those bytes and serialises them again, then reports whether the two byte forms match.
 * Neither tool writes to disk, and both resolve the name through ToolContext.Resolve first.
 */
using System.Text.Json;
using PelteRa.Assessment.Core.Fit;

namespace PelteRa.Assessment.Orchestration.Tools;

/// <summary>Reports the aggregate FIT of an existing <c>.sfit</c> file.</summary>
public sealed class TotalFitTool : IAssessmentTool
{
    public string Name => "total_fit";
    public string Description => "Load a .sfit file and return its aggregate FIT (failures in 1e9 hours).";
    public string ParametersSchema => """{ "type":"object", "properties": { "filename": {"type":"string","description":".sfit filename to read."} }, "required":["filename"] }""";

    public Task<string> ExecuteAsync(string argumentsJson, ToolContext context, CancellationToken cancellationToken = default)
    {
        var fileName = RequireFilename(argumentsJson, "total_fit");
        var project = SfitProject.Load(context.Resolve(fileName));
        // Recompute before TotalFit, in the same order build_sfit uses, so the total comes from
        // the loaded components. A non-finite total is returned as it is, with no error field.
        project.RecomputeFit();

        return Task.FromResult(JsonSerializer.Serialize(new
        {
            file = fileName,
            totalFit = project.TotalFit(),
            components = project.ComponentCount()
        }, ToolJson.Options));
    }

    /// <summary>
    /// Shared by both tools; the tool name prefixes the exception text. A filename that is absent
    /// or not a JSON string throws. A string filename is returned unresolved, and callers pass it
    /// through context.Resolve.
    /// </summary>
    internal static string RequireFilename(string argumentsJson, string tool)
    {
        using var args = System.Text.Json.JsonDocument.Parse(argumentsJson);
        return args.RootElement.TryGetProperty("filename", out var fn) && fn.ValueKind == System.Text.Json.JsonValueKind.String
            ? fn.GetString()!
            : throw new ArgumentException(tool + ": missing string argument 'filename'.");
    }
}

/// <summary>Round-trip validates a <c>.sfit</c> (Policy P4: byte-stable C# bytes).</summary>
public sealed class ValidateRoundTripTool : IAssessmentTool
{
    public string Name => "validate_roundtrip";
    public string Description => "Round-trip validate a .sfit (Policy P4): load it, re-serialize, and confirm the C# canonical byte form is stable. Returns whether the file is byte-stable and its size.";
    public string ParametersSchema => """{ "type":"object", "properties": { "filename": {"type":"string","description":".sfit filename to validate."} }, "required":["filename"] }""";

    public Task<string> ExecuteAsync(string argumentsJson, ToolContext context, CancellationToken cancellationToken = default)
    {
        var fileName = TotalFitTool.RequireFilename(argumentsJson, "validate_roundtrip");
        var path = context.Resolve(fileName);

        // The first serialisation of the loaded file is the baseline. The bytes on disk are not
        // compared.
        var bytes = SfitProject.Load(path).ToBytes();
        var reparsed = SfitProject.FromBytes(bytes).ToBytes();   // C# canonical form (P4 round-trip)
        // Example: if both passes give 1200 bytes with equal content, byteStable is true and
        // sizeBytes is 1200. Any differing byte or length gives false.
        var stable = bytes.Length == reparsed.Length && bytes.AsSpan().SequenceEqual(reparsed);

        // No ToolJson.Options is passed here, so the default serializer settings apply and the
        // property names stay exactly as written.
        return Task.FromResult(JsonSerializer.Serialize(new
        {
            file = fileName,
            byteStable = stable,
            sizeBytes = bytes.Length
        }));
    }
}
