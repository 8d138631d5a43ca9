/*
 * Exposes a maintenance session's project operations to a model as IAssessmentTool objects, each
 * with a fixed name, a model-facing description and a JSON Schema string for its arguments. Each
 * nested tool holds the ProjectMaintenance it was built for and forwards to one method of that
 * owner, so all tools of one instance act on the same project. A call goes from ExecuteAsync to
 * the tool's Run. Run pulls its arguments out of the raw JSON, using StringArgument for strings
 * and ArgsObject for nested arrays and objects, and returns the owner's JSON text as the tool
 * result. The schema constants are property fragments that get spliced into each tool's
 * "properties" object.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using PelteRa.Assessment.Orchestration.Tools;

namespace PelteRa.ViewModels.Services.Documents {
   public sealed partial class ProjectMaintenance {

      // -------- the project tools the maintenance session offers (see BuildRegistry) --------

      private const string PATH_SCHEMA = "\"path\": { \"type\": \"string\", \"description\": \"Project-relative path, exactly as list_project_files returns it.\" }";

      /// <summary>
      /// Like PATH_SCHEMA, this is a bare "name": {...} property fragment with no enclosing braces,
      /// so it only works when concatenated inside a "properties" object. Each array element needs
      /// only "contents"; type, reqId, fusa, cyber, cells and level may all be omitted, and cells
      /// maps any column name to a string value.
      /// </summary>
      private const string ITEMS_SCHEMA = "\"items\": { \"type\": \"array\", \"items\": { \"type\": \"object\", \"properties\": { "
         + "\"type\": {\"type\":\"string\",\"description\":\"Title | Functional Requirement | Non-Functional Requirement | Info | Definition | Constraint\"}, "
         + "\"reqId\": {\"type\":\"string\"}, \"contents\": {\"type\":\"string\",\"description\":\"Markdown content of the item.\"}, "
         + "\"fusa\": {\"type\":\"boolean\"}, \"cyber\": {\"type\":\"boolean\"}, "
         + "\"cells\": {\"type\":\"object\",\"description\":\"Values for the document's extra columns: column name -> string value.\",\"additionalProperties\":{\"type\":\"string\"}}, "
         + "\"level\": {\"type\":\"integer\",\"description\":\"Outline level (1 = top).\"} }, \"required\": [\"contents\"] } }";

      /// <summary>Model-emitted arguments as an object; blank, malformed or non-object JSON reads as empty.</summary>
      private static JsonObject ArgsObject(string json) {
         try {
            // JsonNode.Parse returns null for the literal null, and a top-level array or scalar is
            // not a JsonObject, so both fall through the as-cast to a fresh empty object. A blank
            // string is swapped for "{}" because parsing it would throw.
            return JsonNode.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json) as JsonObject ?? new JsonObject();
         } catch (JsonException) {
            // Malformed JSON lands here, so a caller of ArgsObject sees every key as missing
            // instead of getting an exception.
            return new JsonObject();
         }
      }

      /// <summary>
      /// A tool over this maintenance instance: it reads its arguments and calls the matching
      /// read or staging method above, whose JSON is the result the model sees.
      /// </summary>
      private abstract class MaintenanceTool : IAssessmentTool {
         /// <summary>
         /// Set once by the constructor; each derived tool reads it in Run.
         /// </summary>
         protected readonly ProjectMaintenance m_owner;

         protected MaintenanceTool(ProjectMaintenance owner) {
            m_owner = owner;
         }

         public abstract string Name { get; }
         public abstract string Description { get; }
         /// <summary>
         /// A complete JSON Schema object for the arguments, as text; derived tools assemble it
         /// from the fragment constants by string concatenation.
         /// </summary>
         public abstract string ParametersSchema { get; }

         /// <summary>
         /// Receives the arguments exactly as the model emitted them and returns the JSON result
         /// text; each override decides how to parse them.
         /// </summary>
         protected abstract string Run(string argumentsJson);

         /// <summary>
         /// Run executes synchronously on the calling thread, so the returned task is already
         /// completed. An exception from Run is thrown by ExecuteAsync itself instead of being
         /// carried by the task.
         /// </summary>
         public Task<string> ExecuteAsync(string argumentsJson, ToolContext context, CancellationToken cancellationToken = default) {
            return Task.FromResult(Run(argumentsJson));
         }
      }

      private sealed class ListFilesTool : MaintenanceTool {
         public ListFilesTool(ProjectMaintenance owner) : base(owner) { }
         public override string Name => "list_project_files";
         public override string Description => "List the project's files (project-relative paths; files excluded by .ssexclude are left out).";
         /// <summary>
         /// An object schema with no properties: the tool takes no arguments, and Run never reads
         /// argumentsJson.
         /// </summary>
         public override string ParametersSchema => "{ \"type\": \"object\", \"properties\": { } }";
         protected override string Run(string argumentsJson) => m_owner.ListFilesJson();
      }

      private sealed class ReadFileTool : MaintenanceTool {
         public ReadFileTool(ProjectMaintenance owner) : base(owner) { }
         public override string Name => "read_project_file";
         public override string Description => "Read one project file, decoded to text (a .strdoc reads as JSON of its items, .xlsx/.csv as JSON tables, .docx/.pdf as extracted text, assessment artefacts as their JSON).";
         public override string ParametersSchema => "{ \"type\": \"object\", \"properties\": { " + PATH_SCHEMA + " }, \"required\": [\"path\"] }";
         /// <summary>
         /// Run does no checking of its own, so a missing or unknown path is handled by
         /// StringArgument and ReadFileJson.
         /// </summary>
         protected override string Run(string argumentsJson) => m_owner.ReadFileJson(StringArgument(argumentsJson, "path"));
      }

      private sealed class ParseDesignTool : MaintenanceTool {
         public ParseDesignTool(ProjectMaintenance owner) : base(owner) { }
         public override string Name => "parse_design";
         public override string Description => "Parse a schematic / netlist (Altium .SchDoc, Eagle, KiCad, SPICE, Protel, OrCAD, Allegro) into a normalized BOM and netlist (components and their connectivity).";
         public override string ParametersSchema => "{ \"type\": \"object\", \"properties\": { " + PATH_SCHEMA + " }, \"required\": [\"path\"] }";
         protected override string Run(string argumentsJson) => m_owner.ParseDesignJson(StringArgument(argumentsJson, "path"));
      }

      private sealed class ReadIssuesTool : MaintenanceTool {
         public ReadIssuesTool(ProjectMaintenance owner) : base(owner) { }
         public override string Name => "read_document_issues";
         public override string Description => "The errors, warnings and infos the project's documents currently raise: severity, file and message. Optionally only those of one file.";
         /// <summary>
         /// "path" is left out of "required", so the model may omit it to ask for every issue. Run
         /// still calls StringArgument and forwards whatever it returns for the absent key to
         /// IssuesJson.
         /// </summary>
         public override string ParametersSchema => "{ \"type\": \"object\", \"properties\": { \"path\": { \"type\": \"string\", \"description\": \"Optional project-relative path; omit for every issue.\" } } }";
         protected override string Run(string argumentsJson) => m_owner.IssuesJson(StringArgument(argumentsJson, "path"));
      }

      private sealed class WriteTextTool : MaintenanceTool {
         public WriteTextTool(ProjectMaintenance owner) : base(owner) { }
         public override string Name => "write_project_file";
         public override string Description => "Propose the new full contents of a PLAIN-TEXT project file (.txt/.md/.csv-as-text/code) — never a .strdoc or a binary file. The user approves the change before it is written; the original is backed up.";
         public override string ParametersSchema => "{ \"type\": \"object\", \"properties\": { " + PATH_SCHEMA + ", \"content\": { \"type\": \"string\", \"description\": \"The complete new file contents.\" } }, \"required\": [\"path\", \"content\"] }";
         /// <summary>
         /// Both strings are read separately from the same raw JSON; per the schema, content is the
         /// whole new file text, not a patch.
         /// </summary>
         protected override string Run(string argumentsJson) => m_owner.StageTextWrite(StringArgument(argumentsJson, "path"), StringArgument(argumentsJson, "content"));
      }

      private sealed class CreateStrDocTool : MaintenanceTool {
         public CreateStrDocTool(ProjectMaintenance owner) : base(owner) { }
         public override string Name => "create_strdoc";
         public override string Description => "Propose a NEW StructuredDocument (.strdoc) from an ordered item list; declare extra typed 'columns' and fill them per item through 'cells'. Never overwrites an existing document. The user approves it before it is created.";
         public override string ParametersSchema => "{ \"type\": \"object\", \"properties\": { \"path\": { \"type\": \"string\", \"description\": \"Project-relative name of the new document, without extension (e.g. \\\"Requirements/CustomerRequirements\\\").\" }, "
            + ITEMS_SCHEMA + ", " + COLUMNS_SCHEMA + " }, \"required\": [\"path\", \"items\"] }";
         /// <summary>
         /// The raw JSON is parsed twice here: StringArgument reads "path", while ArgsObject yields
         /// the object whose "items" node and extra columns go to the parsers.
         /// </summary>
         protected override string Run(string argumentsJson) {
            var o = ArgsObject(argumentsJson);
            // o["items"] is null when the key is absent or the arguments were malformed, and
            // ParseItems receives that null as is. ParseExtraColumns gets the whole object rather
            // than a single node.
            return m_owner.StageStrDocCreate(StringArgument(argumentsJson, "path"), ParseItems(o["items"]), ParseExtraColumns(o));
         }
      }

      private sealed class CreateStrDocTableTool : MaintenanceTool {
         public CreateStrDocTableTool(ProjectMaintenance owner) : base(owner) { }
         public override string Name => "create_strdoc_table";
         public override string Description => "Propose a NEW StructuredDocument with a CUSTOM typed column schema from tabular data (CSV/TSV imports): each column becomes a typed attribute, each row an item. Column types: PlainText, RichText, Integer, Real, Boolean, DateTime, Selection (choices derived from the data), Computed (needs 'expression'). The user approves it before it is created.";
         public override string ParametersSchema => "{ \"type\": \"object\", \"properties\": { \"path\": { \"type\": \"string\", \"description\": \"Project-relative name of the new document, without extension (e.g. \\\"Imports/Components\\\").\" }, "
            + COLUMNS_SCHEMA + ", \"rows\": { \"type\": \"array\", \"items\": { \"type\": \"array\", \"items\": { \"type\": \"string\" } }, \"description\": \"Cell strings in column order.\" } }, \"required\": [\"path\", \"columns\", \"rows\"] }";
         protected override string Run(string argumentsJson) {
            // ParseToolArguments reads path, columns and rows together from the parsed object, so
            // this tool, unlike the item-list tools, never calls StringArgument.
            var (path, columns, rows) = TableStrDocBuilder.ParseToolArguments(ArgsObject(argumentsJson));
            return m_owner.StageCreateStrDocTable(path, columns, rows);
         }
      }

      private sealed class EditStrDocTool : MaintenanceTool {
         public EditStrDocTool(ProjectMaintenance owner) : base(owner) { }
         public override string Name => "edit_strdoc";
         public override string Description => "Propose rewriting an EXISTING StructuredDocument (.strdoc) from its FULL item list (omitted items are deleted); this also repairs a malformed document. Refill extra typed columns per item through 'cells'. The user approves the rewrite; the original is backed up.";
         public override string ParametersSchema => "{ \"type\": \"object\", \"properties\": { " + PATH_SCHEMA + ", " + ITEMS_SCHEMA + ", " + COLUMNS_SCHEMA + " }, \"required\": [\"path\", \"items\"] }";
         protected override string Run(string argumentsJson) {
            var o = ArgsObject(argumentsJson);
            // Argument handling is the same as create_strdoc. The array must be the full item
            // list, because the description tells the model that omitted items are deleted.
            return m_owner.StageStrDocEdit(StringArgument(argumentsJson, "path"), ParseItems(o["items"]), ParseExtraColumns(o));
         }
      }

      private sealed class MakeStrDocUniqueTool : MaintenanceTool {
         public MakeStrDocUniqueTool(ProjectMaintenance owner) : base(owner) { }
         public override string Name => "make_strdoc_unique";
         public override string Description => "Fix a 'document identifier that is not unique in the project' error: propose a fresh unique id in the .strdoc's XML. Relations in other documents that point to the old id must then be updated with write_strdoc_xml.";
         public override string ParametersSchema => "{ \"type\": \"object\", \"properties\": { " + PATH_SCHEMA + " }, \"required\": [\"path\"] }";
         /// <summary>
         /// Takes only a path, and StageMakeStrDocUnique picks the new id. The description tells
         /// the model to follow up with write_strdoc_xml for relations in other documents.
         /// </summary>
         protected override string Run(string argumentsJson) => m_owner.StageMakeStrDocUnique(StringArgument(argumentsJson, "path"));
      }

      private sealed class ReadStrDocXmlTool : MaintenanceTool {
         public ReadStrDocXmlTool(ProjectMaintenance owner) : base(owner) { }
         public override string Name => "read_strdoc_xml";
         public override string Description => "Read the RAW XML of a .strdoc (document id, relations, structure) — read it before write_strdoc_xml.";
         public override string ParametersSchema => "{ \"type\": \"object\", \"properties\": { " + PATH_SCHEMA + " }, \"required\": [\"path\"] }";
         /// <summary>
         /// Pairs with write_strdoc_xml: the description has the model read the raw XML first, so
         /// its rewrite starts from the current id and relations.
         /// </summary>
         protected override string Run(string argumentsJson) => m_owner.ReadStrDocXmlJson(StringArgument(argumentsJson, "path"));
      }

      private sealed class WriteStrDocXmlTool : MaintenanceTool {
         public WriteStrDocXmlTool(ProjectMaintenance owner) : base(owner) { }
         public override string Name => "write_strdoc_xml";
         public override string Description => "Propose replacing a .strdoc's RAW XML with a whole, well-formed <StructuredDocument> (change only what is needed). The user approves it; the original is backed up and the project reloads.";
         public override string ParametersSchema => "{ \"type\": \"object\", \"properties\": { " + PATH_SCHEMA + ", \"xml\": { \"type\": \"string\", \"description\": \"The complete new <StructuredDocument> XML.\" } }, \"required\": [\"path\", \"xml\"] }";
         /// <summary>
         /// Passes the xml string through untouched. The description asks for a whole
         /// &lt;StructuredDocument&gt;, and Run does no well-formedness check of its own.
         /// </summary>
         protected override string Run(string argumentsJson) => m_owner.StageWriteStrDocXml(StringArgument(argumentsJson, "path"), StringArgument(argumentsJson, "xml"));
      }
   }
}
