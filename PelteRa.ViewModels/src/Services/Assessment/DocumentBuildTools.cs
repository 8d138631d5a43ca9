/*
 * Four model-callable tools that turn JSON tool-call arguments into deliverable files (CSV, XLSX,
 * DOCX, PDF) in the working directory. Each ExecuteAsync follows the same path:
 * DocumentBuildArgs.Parse reads the arguments, a content check returns a JSON error string when
 * the needed keys are absent, DocumentBuildArgs.FileName forces the tool's extension,
 * context.Resolve gives the target path, and a writer saves the file. The reply is a small JSON
 * object with the file name and a count. The work is synchronous and wrapped in a completed task,
 * and no state is kept between calls.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

using PelteRa.Assessment.Core.Documents;
using PelteRa.Assessment.Orchestration.Tools;
using PelteRa.Assessment.Parsers;
using PelteRa.Export.Pdf.StructuredDocuments;

namespace PelteRa.ViewModels.Services.Assessment;

/// <summary>
/// build_csv: writes a table ({headers, rows}) as a .csv deliverable into the working directory.
/// </summary>
public sealed class BuildCsvTool : IAssessmentTool
{
    public string Name => "build_csv";
    /// <summary>
    /// The description and schema are what the model sees; the schema's "assessment.csv" default
    /// matches what FileName builds from "assessment" and ".csv" when no name is given.
    /// </summary>
    public string Description => "Write a CSV file (a BOM, an FMEA table, any tabular deliverable) from a header row and data rows. Rows are arrays of cell strings in header order, or objects keyed by header. Saves the file in the working directory; returns the file name and row count.";
    public string ParametersSchema => """
{
              "type": "object",
              "properties": {
                "filename": { "type": "string", "description": "Output .csv file name ONLY (a bare name — no folders/paths).", "default": "assessment.csv" },
                "headers": { "type": "array", "items": { "type": "string" } },
                "rows": { "type": "array", "items": { "type": ["array", "object"] }, "description": "Data rows: arrays of cells in header order, or objects keyed by header." }
              },
              "required": ["headers", "rows"]
            }
""";

    /// <summary>
    /// Missing content is answered with an error string rather than an exception, but anything the
    /// codec throws while writing propagates to the caller.
    /// </summary>
    public Task<string> ExecuteAsync(string argumentsJson, ToolContext context, CancellationToken cancellationToken = default)
    {
        var root = DocumentBuildArgs.Parse(argumentsJson);
        // The call is refused only when neither key holds an array; with just one of them present
        // the arguments go on to the codec.
        if (root["headers"] is not JsonArray && root["rows"] is not JsonArray)
        {
            return Task.FromResult(DocumentBuildArgs.Error(Name, "Provide \"headers\" and \"rows\", e.g. { \"headers\": [\"Designator\",\"Value\"], \"rows\": [[\"R1\",\"10k\"]] }."));
        }
        // {"filename":"bom"} gives "bom.csv"; with no usable name the result is "assessment.csv".
        var fileName = DocumentBuildArgs.FileName(root, "assessment", ".csv");
        var path = context.Resolve(fileName);
        // The codec reads only "headers" and "rows"; the other arguments are ignored by it.
        CsvCodec.Save(path, root.ToJsonString());
        // The row count is read back from the saved file, so it reports what the codec wrote
        // rather than how many rows were sent.
        return Task.FromResult(JsonSerializer.Serialize(new { file = fileName, rows = CsvCodec.RowCount(path) }));
    }
}

/// <summary>
/// build_xlsx: writes one or more sheets ({name, headers, rows}) as an .xlsx deliverable into the
/// working directory, in the same shape an attached workbook is decoded to.
/// </summary>
public sealed class BuildXlsxTool : IAssessmentTool
{
    public string Name => "build_xlsx";
    public string Description => "Write an Excel workbook (.xlsx) from one or more sheets, each with a name, a header row and data rows (arrays of cell strings). Give either \"sheets\": [{name, headers, rows}, ...] or a single sheet's name/headers/rows. This is the same JSON shape a decoded workbook attachment has. Saves the file in the working directory; returns the file name and row count.";
    public string ParametersSchema => """
{
              "type": "object",
              "properties": {
                "filename": { "type": "string", "description": "Output .xlsx file name ONLY (a bare name — no folders/paths).", "default": "assessment.xlsx" },
                "sheets": {
                  "type": "array",
                  "items": {
                    "type": "object",
                    "properties": {
                      "name": { "type": "string" },
                      "headers": { "type": "array", "items": { "type": "string" } },
                      "rows": { "type": "array", "items": { "type": "array", "items": { "type": "string" } } }
                    },
                    "required": ["headers", "rows"]
                  }
                },
                "name": { "type": "string", "description": "Single-sheet form: the sheet name." },
                "headers": { "type": "array", "items": { "type": "string" }, "description": "Single-sheet form: the header row." },
                "rows": { "type": "array", "items": { "type": "array", "items": { "type": "string" } }, "description": "Single-sheet form: the data rows." }
              }
            }
""";

    public Task<string> ExecuteAsync(string argumentsJson, ToolContext context, CancellationToken cancellationToken = default)
    {
        var root = DocumentBuildArgs.Parse(argumentsJson);
        // Any one of the three arrays is enough to proceed, which covers both the multi-sheet and
        // the single-sheet forms.
        if (root["sheets"] is not JsonArray && root["headers"] is not JsonArray && root["rows"] is not JsonArray)
        {
            return Task.FromResult(DocumentBuildArgs.Error(Name, "Provide \"sheets\": [{ \"name\": \"BOM\", \"headers\": [...], \"rows\": [[...]] }] or one sheet's headers and rows."));
        }
        var fileName = DocumentBuildArgs.FileName(root, "assessment", ".xlsx");
        var path = context.Resolve(fileName);
        // Without a "sheets" array the codec writes the arguments themselves as one sheet.
        XlsxCodec.Save(path, root.ToJsonString());
        // As with the CSV tool, the count comes from re-reading the written workbook.
        return Task.FromResult(JsonSerializer.Serialize(new { file = fileName, rows = XlsxCodec.RowCount(path) }));
    }
}

/// <summary>
/// build_docx: writes text or markdown as a Word document into the working directory.
/// </summary>
public sealed class BuildDocxTool : IAssessmentTool
{
    public string Name => "build_docx";
    public string Description => "Write a Word document (.docx) from markdown or plain text (a summary report, a safety case section). Each line becomes one paragraph. Saves the file in the working directory; returns the file name.";
    public string ParametersSchema => """
{
              "type": "object",
              "properties": {
                "filename": { "type": "string", "description": "Output .docx file name ONLY (a bare name — no folders/paths).", "default": "assessment.docx" },
                "markdown": { "type": "string", "description": "The document text; use blank lines between paragraphs." }
              },
              "required": ["markdown"]
            }
""";

    public Task<string> ExecuteAsync(string argumentsJson, ToolContext context, CancellationToken cancellationToken = default)
    {
        var root = DocumentBuildArgs.Parse(argumentsJson);
        // Besides "markdown", the body is also accepted under "content", "text" or "body", in that
        // order.
        var markdown = DocumentBuildArgs.Text(root);
        // Null also when every such key is blank, so {"markdown":"   "} is refused.
        if (markdown == null)
        {
            return Task.FromResult(DocumentBuildArgs.Error(Name, "Provide the document text in \"markdown\"."));
        }
        var fileName = DocumentBuildArgs.FileName(root, "assessment", ".docx");
        DocxWriter.Save(context.Resolve(fileName), markdown);
        // The count is the length of the input text in UTF-16 code units, not a measure of the
        // written document.
        return Task.FromResult(JsonSerializer.Serialize(new { file = fileName, characters = markdown.Length }));
    }
}

/// <summary>
/// build_pdf: renders markdown as a PDF (house style) into the working directory.
/// </summary>
public sealed class BuildPdfTool : IAssessmentTool
{
    public string Name => "build_pdf";
    public string Description => "Write a PDF report from markdown (headings, paragraphs, lists, GitHub tables, fenced code, **bold**/*italic*/`code`), in the PelteRa house style; the first level-1 heading is the title. Saves the file in the working directory; returns the file name and page count.";
    public string ParametersSchema => """
{
              "type": "object",
              "properties": {
                "filename": { "type": "string", "description": "Output .pdf file name ONLY (a bare name — no folders/paths).", "default": "assessment.pdf" },
                "markdown": { "type": "string", "description": "The report as markdown." }
              },
              "required": ["markdown"]
            }
""";

    public Task<string> ExecuteAsync(string argumentsJson, ToolContext context, CancellationToken cancellationToken = default)
    {
        var root = DocumentBuildArgs.Parse(argumentsJson);
        var markdown = DocumentBuildArgs.Text(root);
        if (markdown == null)
        {
            return Task.FromResult(DocumentBuildArgs.Error(Name, "Provide the report in \"markdown\"."));
        }
        var fileName = DocumentBuildArgs.FileName(root, "assessment", ".pdf");
        // The path is kept because the page count is taken from the file after it is written.
        var path = context.Resolve(fileName);
        MarkdownPdfWriter.Save(path, markdown);
        // Pages are counted by reading the saved PDF back, so the figure reflects the layout the
        // writer produced.
        return Task.FromResult(JsonSerializer.Serialize(new { file = fileName, pages = PdfTextExtractor.PageCount(path) }));
    }
}

/// <summary>The argument reading the four document build tools share.</summary>
internal static class DocumentBuildArgs
{
    /// <summary>
    /// Never throws for bad input: every tool can index the result and get null for absent keys.
    /// </summary>
    public static JsonObject Parse(string argumentsJson)
    {
        try
        {
            // Blank, malformed or non-object arguments become an empty object, so the tool answers
            // with what is missing instead of failing.
            return JsonNode.Parse(string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson) as JsonObject ?? new JsonObject();
        }
        catch (JsonException)
        {
            // Only JSON syntax errors are caught here; other exception types would propagate.
            return new JsonObject();
        }
    }

    /// <summary>
    /// The requested file name with the tool's extension: "bom" and "bom.csv" both give "bom.csv".
    /// Folders are dropped later by <see cref="ToolContext.Resolve"/>.
    /// </summary>
    public static string FileName(JsonObject root, string defaultName, string extension)
    {
        // The first key holding a non-blank string wins, so {"filename":" ","file":"x"} yields
        // "x".
        var name = FirstString(root, "filename", "fileName", "file") ?? defaultName;
        // The test ignores case, so "BOM.CSV" is kept as given, while "bom.txt" becomes
        // "bom.txt.csv".
        return name.EndsWith(extension, StringComparison.OrdinalIgnoreCase) ? name : name + extension;
    }

    /// <summary>The document body, under the first of the usual keys that holds a string.</summary>
    public static string? Text(JsonObject root)
    {
        return FirstString(root, "markdown", "content", "text", "body");
    }

    public static string Error(string tool, string message)
    {
        // The serializer escapes quotes in the message, giving e.g. {"error":"build_docx: Provide
        // the document text in \"markdown\"."}.
        return JsonSerializer.Serialize(new { error = tool + ": " + message });
    }

    private static string? FirstString(JsonObject o, params string[] keys)
    {
        foreach (var key in keys)
        {
            // Only string values count; a number, array or object under a key is skipped and the
            // next key is tried. A non-blank string is returned untrimmed.
            if (o[key] is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s))
            {
                return s;
            }
        }
        // Null means no listed key held a usable string; callers fall back to a default or report
        // an error.
        return null;
    }
}
