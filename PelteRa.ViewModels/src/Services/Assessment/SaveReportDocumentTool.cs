/*
 * Turns a loosely shaped JSON tool call into a structured document saved in the project container.
 * ExecuteAsync reads the title, file name and sections, trying several key spellings for each. It
 * then runs Build on the UI dispatcher. Build picks a unique file name, creates the file, writes
 * one row per title, heading and body, fits the columns and saves. If no sections can be found,
 * the raw payload is embedded as a single section. The returned JSON reports the created name, the
 * row count and that fallback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

using PelteRa.Assessment.Orchestration.Tools;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Common.RichText;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Items;
using PelteRa.Models.Projects;

using Utilities.DotNet.Collections;

namespace PelteRa.ViewModels.Services.Assessment;

public sealed partial class SaveReportDocumentTool : IAssessmentTool
{
    /// <summary>
    /// The container holds the new files. Its Items and ContainerFullPath are also what MakeUnique
    /// checks for name clashes.
    /// </summary>
    public SaveReportDocumentTool(IProjectItemContainer container)
    {
        this.m_container = container;
    }

    public string Name => "save_report";
    public string Description => "Create a structured report document in the project. Provide a title, a filename, and an ordered list of sections, each with a heading and a plain-text body. Call once per document (you may create several). The documents ARE the deliverable presented to the user.";
    public string ParametersSchema => """
{
              "type": "object",
              "properties": {
                "title": { "type": "string", "description": "Report title." },
                "filename": { "type": "string", "description": "Document file name, without path or extension." },
                "sections": {
                  "type": "array",
                  "items": {
                    "type": "object",
                    "properties": {
                      "heading": { "type": "string" },
                      "body": { "type": "string", "description": "Plain text; use blank lines between paragraphs." }
                    },
                    "required": ["heading", "body"]
                  }
                }
              },
              "required": ["title", "sections"]
            }
""";

    /// <summary>
    /// Never fails on bad input: unparseable, null or non-object arguments all become an empty
    /// object. For example, {"title":"Risk","sections":[{"heading":"A","body":"x"}]} gives created
    /// "Risk.strdoc" and rows 3 (title, heading, body).
    /// </summary>
    public Task<string> ExecuteAsync(string argumentsJson, ToolContext context, CancellationToken cancellationToken = default)
    {
        JsonObject root;
        try
        {
            // JsonNode.Parse returns null for the literal null. AsObject throws for arrays and
            // scalars, which the catch turns into an empty object.
            root = JsonNode.Parse(argumentsJson)?.AsObject() ?? new JsonObject();
        }
        catch
        {
            root = new JsonObject();
        }
        var title = FirstString(root, "title", "name", "heading") ?? "Assessment";
        // The file name falls back to the title, then goes through SanitizeFileName, so it never
        // contains invalid path characters.
        var fileName = SanitizeFileName(FirstString(root, "filename", "file", "fileName") ?? title);
        var sections = ExtractSections(root);
        var fellBack = false;
        if (sections.Count == 0)
        {
            fellBack = true;
            sections.Add(("Assessment", PrettyOrRaw(argumentsJson)));
        }

        // Creating and filling the document goes through OnUiThread. This caller waits until Build
        // finishes, and any exception from Build propagates here.
        var (saved, rows) = OnUiThread(() => Build(title, fileName, sections));
        // With the default serializer options, note is written as null when no fallback happened.
        var result = JsonSerializer.Serialize(new
        {
            created = saved + ".strdoc",
            rows,
            note = fellBack
                ? "No 'sections' array was found in the arguments, so the raw payload was embedded. Re-call with sections:[{heading,body},...]."
                : (string?)null
        });
        return Task.FromResult(result);
    }

    /// <summary>
    /// Next reuses the document's existing first item for the first row and adds a new item for
    /// every later row. rows counts every item filled, including that reused one.
    /// </summary>
    private (string SavedName, int Rows) Build(string title, string fileName, List<(string Heading, string Body)> sections)
    {
        fileName = this.MakeUnique(fileName);
        var file = this.m_container.CreateFile(fileName, IFile.EFileType.StructuredDocument);
        var doc = (IStructuredDocument)file.Document;

        // Prefers the item type named "Default"; otherwise First throws if the configuration has
        // no item types.
        var type = doc.Configuration.ItemTypes.FirstOrDefault(t => t.Name == "Default") ?? doc.Configuration.ItemTypes.First();
        var seed = doc.Items.FirstOrDefault();
        var rows = 0;
        var reqId = 0;

        IStructuredDocumentItem Next()
        {
            var item = rows == 0 && seed != null ? seed : AddNew(doc, type);
            rows++;
            return item;
        }

        void TitleRow(string text)
        {
            var item = Next();
            SetType(item, "Title");
            // Title rows clear ReqID. Body rows share one counter across the whole document, so
            // bodies in two sections become S1 and S2 while headings get none.
            SetReqId(item, null);
            SetContents(item, Heading(text));
        }

        void BodyRow(string body)
        {
            var item = Next();
            SetType(item, "Info");
            SetReqId(item, $"S{++reqId}");
            SetContents(item, Body(body));
        }

        // Blank titles, headings and bodies add no row. If everything is blank, rows is 0 and the
        // seed item is left untouched.
        if (!String.IsNullOrWhiteSpace(title))
        {
            TitleRow(title);
        }
        foreach (var (heading, body) in sections)
        {
            if (!String.IsNullOrWhiteSpace(heading))
            {
                TitleRow(heading);
            }
            if (!String.IsNullOrWhiteSpace(body))
            {
                BodyRow(body);
            }
        }

        // Columns are fitted only after every row exists, and before the save.
        Models.Components.StructuredDocuments.TabularColumnFitter.FitToContent(doc);
        doc.Save();
        return (fileName, rows);
    }

    private static IStructuredDocumentItem AddNew(IStructuredDocument doc, IStructuredDocumentItemType type)
    {
        var item = doc.CreateItem(type);
        doc.AddItem(item);
        return item;
    }

    /// <summary>
    /// Does nothing if the item has no selection attribute named "Type" or no choice matches the
    /// name (compared case-insensitively).
    /// </summary>
    private static void SetType(IStructuredDocumentItem item, string choiceName)
    {
        var value = item.AttributeValues.FirstOrDefault(a => a.Name == "Type") as ISelectionAttributeValue;
        if (value == null)
        {
            return;
        }
        var choice = value.Definition.DatatypeConfig.AvailableChoices.FirstOrDefault(c => String.Equals(c.Name, choiceName, StringComparison.OrdinalIgnoreCase));
        if (choice != null)
        {
            value.Value = value.Definition.CreateValue(choice);
        }
    }

    /// <summary>
    /// A null value is stored as an empty string. Items without a plain-text "ReqID" attribute are
    /// left unchanged.
    /// </summary>
    private static void SetReqId(IStructuredDocumentItem item, string? value)
    {
        if (item.AttributeValues.FirstOrDefault(a => a.Name == "ReqID") is IPlainTextAttributeValue requirementId)
        {
            requirementId.Value = value ?? String.Empty;
        }
    }

    private static void SetContents(IStructuredDocumentItem item, RichTextSection content)
    {
        if (item.AttributeValues.FirstOrDefault(a => a.Name == "Contents") is IRichTextAttributeValue contents)
        {
            contents.Value = content;
        }
    }

    /// <summary>
    /// Accepts sections objects using several common spellings; also accepts a string body.
    /// </summary>
    private static List<(string Heading, string Body)> ExtractSections(JsonObject root)
    {
        var sections = new List<(string Heading, string Body)>();
        // JsonObject keys are matched exactly, hence both "sections" and "Sections". A "report"
        // that is an array is used directly; a "report" object is searched one level down.
        var items = FirstArray(root, "sections", "Sections", "items", "report");
        if (items == null && root["report"] is JsonObject nested)
        {
            items = FirstArray(nested, "sections", "items");
        }

        if (items != null)
        {
            foreach (var node in items)
            {
                if (node is JsonObject o)
                {
                    var heading = FirstString(o, "heading", "title", "header", "name") ?? String.Empty;
                    var body = FirstString(o, "body", "content", "text", "value", "markdown") ?? String.Empty;
                    // Entries with neither heading nor body are dropped. A non-empty string entry
                    // becomes a section with no heading.
                    if (heading.Length > 0 || body.Length > 0)
                    {
                        sections.Add((heading, body));
                    }
                }
                else if (node is JsonValue v && v.TryGetValue<string>(out var plain) && !String.IsNullOrWhiteSpace(plain))
                {
                    sections.Add((String.Empty, plain));
                }
            }
        }

        // Only when no array yielded sections is a single text field tried, split by markdown
        // headings.
        if (sections.Count == 0)
        {
            var body = FirstString(root, "content", "body", "markdown", "text", "document");
            if (!String.IsNullOrWhiteSpace(body))
            {
                sections.AddRange(SplitMarkdown(body!));
            }
        }

        return sections;
    }

    /// <summary>
    /// Each line whose first non-blank character is # starts a new section. For "intro\n# A\nx\n##
    /// B\ny" the result is ("", "intro"), ("A", "x"), ("B", "y").
    /// </summary>
    private static List<(string Heading, string Body)> SplitMarkdown(string text)
    {
        var list = new List<(string Heading, string Body)>();
        var heading = String.Empty;
        var body = new StringBuilder();

        void Flush()
        {
            if (heading.Length > 0 || body.ToString().Trim().Length > 0)
            {
                list.Add((heading, body.ToString().Trim()));
            }
        }

        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            var trimmed = raw.TrimStart();
            if (trimmed.StartsWith("#", StringComparison.Ordinal))
            {
                Flush();
                // Leading # marks and spaces are stripped before the remaining text is trimmed, so
                // "## B " becomes "B".
                heading = trimmed.TrimStart('#', ' ').Trim();
                body.Clear();
            }
            else
            {
                body.AppendLine(raw);
            }
        }
        Flush();

        // A text such as "#" yields one heading that is empty, with an empty body, so nothing is
        // flushed. In that case the whole text becomes one unheaded section.
        if (list.Count == 0)
        {
            list.Add((String.Empty, text));
        }
        return list;
    }

    /// <summary>
    /// Returns the value of the first key holding a non-empty string. Numbers, objects and arrays
    /// under a key are skipped, not converted.
    /// </summary>
    private static string? FirstString(JsonObject o, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (o[key] is JsonValue v && v.TryGetValue<string>(out var s) && !String.IsNullOrEmpty(s))
            {
                return s;
            }
        }
        return null;
    }

    private static JsonArray? FirstArray(JsonObject o, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (o[key] is JsonArray a)
            {
                return a;
            }
        }
        return null;
    }

    /// <summary>
    /// Reindents valid JSON for readability; anything unparseable is embedded unchanged.
    /// </summary>
    private static string PrettyOrRaw(string json)
    {
        try
        {
            return JsonSerializer.Serialize(JsonNode.Parse(json), new JsonSerializerOptions { WriteIndented = true });
        }
        catch
        {
            return json;
        }
    }

    /// <summary>
    /// A name counts as taken if a container item has it, with or without ".strdoc" (ignoring
    /// case), or if a .strdoc file exists on disk. Errors while checking the disk count as free.
    /// With "Risk" taken, this tries "Risk_2" through "Risk_999", then a GUID suffix.
    /// </summary>
    private string MakeUnique(string baseName)
    {
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in this.m_container.Items)
        {
            existing.Add(item.Name);
        }
        var dir = this.m_container.ContainerFullPath;
        bool Taken(string name)
        {
            if (existing.Contains(name) || existing.Contains(name + ".strdoc"))
            {
                return true;
            }
            try
            {
                return File.Exists(Path.Combine(dir, name + ".strdoc"));
            }
            catch
            {
                return false;
            }
        }

        if (!Taken(baseName))
        {
            return baseName;
        }
        for (var n = 2; n < 1000; n++)
        {
            var candidate = $"{baseName}_{n}";
            if (!Taken(candidate))
            {
                return candidate;
            }
        }
        return $"{baseName}_{Guid.NewGuid():N}";
    }

    private static RichTextSection Heading(string text)
    {
        var content = new RichTextSection();
        var paragraph = new RichTextParagraph();
        paragraph.Contents.Add(new RichTextRun(text) { Bold = true });
        content.Blocks.Add(paragraph);
        return content;
    }

    /// <summary>
    /// Each line becomes its own paragraph, so blank lines between paragraphs survive as empty
    /// paragraphs.
    /// </summary>
    private static RichTextSection Body(string body)
    {
        var content = new RichTextSection();
        foreach (var line in (body ?? String.Empty).Replace("\r\n", "\n").Split('\n'))
        {
            var paragraph = new RichTextParagraph();
            paragraph.Contents.Add(new RichTextRun(line));
            content.Blocks.Add(paragraph);
        }
        return content;
    }

    /// <summary>
    /// Runs inline when there is no WPF application or the caller is already on the dispatcher
    /// thread; otherwise Invoke blocks until the action completes.
    /// </summary>
    private static T OnUiThread<T>(Func<T> action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            return action();
        }
        return dispatcher.Invoke(action);
    }

    /// <summary>
    /// Invalid characters become underscores and one trailing ".strdoc" (7 characters) is removed.
    /// For example, "Q1/Q2.strdoc" becomes "Q1_Q2", and a whitespace-only result becomes
    /// "Assessment".
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(c, '_');
        }
        if (name.EndsWith(".strdoc", StringComparison.OrdinalIgnoreCase))
        {
            name = name[..^7];
        }
        return String.IsNullOrWhiteSpace(name) ? "Assessment" : name.Trim();
    }
}
