/*
 * Turns a file's structured document into indented JSON text of the form
 * {"items":[{"itemType":…,"attributes":{…}}]}. FileToJson reads the document on the WPF dispatcher
 * thread and hands it to ToJson. ToJson walks the items, and ReadValue maps each attribute value
 * to a JSON node by its interface type. Rich text is reduced to plain lines by Flatten.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Common.RichText;
using PelteRa.Models.Projects;

namespace PelteRa.ViewModels.Services.Documents;

public static class StrDocReader
{
    public static string FileToJson(IFile file)
    {
        return OnUiThread(() =>
        {
            var doc = file.Document as Models.Components.StructuredDocuments.IStructuredDocument;
            // A file whose document is not structured yields an empty items array rather than null
            // or an error.
            if (doc is null)
            {
                return "{\"items\":[]}";
            }

            return ToJson(doc);
        });
    }

    public static string ToJson(
        Models.Components.StructuredDocuments.IStructuredDocument doc
    )
    {
        var itemsArray = new JsonArray();

        foreach (
            var item in doc.Items
        )
        {
            var attrs = new JsonObject();
            foreach (
                var attr in item.AttributeValues
            )
            {
                // The indexer overwrites, so if two attributes share a name, the later one wins.
                attrs[attr.Name] = ReadValue(attr);
            }

            itemsArray.Add(
                new JsonObject
                {
                    ["itemType"] = item.Type.Name,
                    ["attributes"] = attrs
                }
            );
        }

        var root = new JsonObject { ["items"] = itemsArray };
        return root.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = true
        });
    }

    private static JsonNode? ReadValue(IAttributeValue attr)
    {
        // Selections become one comma-separated string of choice names, for example "Red, Blue".
        // Value types not matched here serialize as JSON null.
        return attr switch
        {
            IPlainTextAttributeValue plain => plain.Value,
            IRichTextAttributeValue rich => Flatten(rich.Value),
            IBooleanAttributeValue b => b.Value,
            IDateTimeAttributeValue dt => DateTimeAttributeFormat.Serialize(dt.Value),
            IIntegerAttributeValue i => i.Value,
            IRealAttributeValue r => r.Value,
            ISelectionAttributeValue sel =>
                string.Join(", ", sel.Value.SelectedChoices.Select(c => c.Name)),
            _ => null
        };
    }

    private static string Flatten(RichTextSection section)
    {
        if (section is null)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        // Only paragraph blocks and their run contents add text, so other block or content types
        // are dropped.
        foreach (var block in section.Blocks)
        {
            if (block is RichTextParagraph paragraph)
            {
                foreach (var content in paragraph.Contents)
                {
                    if (content is RichTextRun r)
                    {
                        sb.Append(r.Text);
                    }
                }

                sb.Append('\n');
            }
        }

        // Each paragraph ends with '\n'. Trimming removes every trailing newline, including those
        // from empty last paragraphs, so paragraphs "a" and "b" give "a\nb".
        return sb.ToString().TrimEnd('\n');
    }

    private static T OnUiThread<T>(Func<T> action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Runs the action directly when there is no WPF application or the caller already owns the
        // dispatcher. Otherwise Invoke blocks until the UI thread has run it.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            return action();
        }

        return dispatcher.Invoke(action);
    }
}
