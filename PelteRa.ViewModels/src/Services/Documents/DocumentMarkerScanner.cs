using PelteRa.Assessment.Core;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Common.Elements;
using PelteRa.Models.Common.Naming;
using PelteRa.Models.Common.RichText;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Issues;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace PelteRa.ViewModels.Services.Documents;

public static class DocumentMarkerScanner
{
    /// <summary>
    /// One finding: Location is the optional bracketed ReqID plus the field name, and Context is
    /// either the bare placeholder or a whitespace-collapsed excerpt of the field.
    /// </summary>
    public readonly record struct MarkerIssue(
        EIssueSeverity Severity,
        string Description,
        string Marker,
        string Location,
        string Context);

    private static readonly Regex TagRegex = new Regex(
        @"\[(?<m>TODO|TBD|FIXME|XXX|WARNING|ERROR)\]|@(?<m>TODO|TBD|FIXME|XXX|WARNING|ERROR)\b|\b(?<m>TODO|TBD|FIXME|XXX|WARNING|ERROR)\s*:",
        RegexOptions.Compiled);

    /// <summary>
    /// A field whose trimmed value equals one of these strings is reported once as an unfilled
    /// placeholder instead of being scanned for tags.
    /// </summary>
    private static readonly HashSet<string> PlaceholderValues = new HashSet<string>(StringComparer.Ordinal)
    {
        "TODO",
        "TBD",
        "FIXME",
        "XXX",
        "???"
    };

    public static IReadOnlyList<MarkerIssue> ScanStrDoc(string path)
    {
        List<MarkerIssue> hits = new List<MarkerIssue>();
        string json;
        try
        {
            json = StrDocXml.ToJson(path);
        }
        catch
        {
            // A file that cannot be read or converted yields an empty list instead of an
            // exception.
            return hits;
        }

        JsonElement items;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("items", out items) || items.ValueKind != JsonValueKind.Array)
            {
                return hits;
            }

            foreach (JsonElement item in items.EnumerateArray())
            {
                if (!item.TryGetProperty("attributes", out JsonElement attributes) ||
                    attributes.ValueKind != JsonValueKind.Object)
                    continue;

                string reqId = null;
                // ReqID is read before the attribute loop, so every attribute of the item, ReqID
                // itself included, is located under it.
                if (attributes.TryGetProperty("ReqID", out JsonElement rid) &&
                    rid.ValueKind == JsonValueKind.String)
                    reqId = rid.GetString();

                foreach (JsonProperty prop in attributes.EnumerateObject())
                {
                    if (prop.Value.ValueKind != JsonValueKind.String)
                        continue;
                    ScanText(reqId, prop.Name, prop.Value.GetString() ?? string.Empty, hits);
                }
            }
        }
        catch
        {
            // Malformed JSON also raises no exception, and any hits collected before the failure
            // are still returned.
            return hits;
        }

        return hits;
    }

    public static IReadOnlyList<MarkerIssue> Scan(IStructuredDocument doc)
    {
        List<MarkerIssue> hits = new List<MarkerIssue>();
        foreach (var item in doc.Items)
        {
            // Uses the first attribute named ReqID only if it is plain text; otherwise the item's
            // locations carry no requirement prefix.
            string reqId = (item.AttributeValues.FirstOrDefault(a => a.Name == "ReqID") as IPlainTextAttributeValue)?.Value;
            foreach (var attribute in item.AttributeValues)
            {
                string text;
                if (attribute is IPlainTextAttributeValue plain)
                {
                    text = plain.Value ?? string.Empty;
                }
                else if (attribute is IRichTextAttributeValue rich)
                {
                    text = FlattenRichText(rich.Value);
                }
                else
                {
                    // Other attribute kinds give empty text, which ScanText ignores.
                    text = string.Empty;
                }

                ScanText(reqId, attribute.Name, text, hits);
            }
        }

        return hits;
    }

    private static void ScanText(string reqId, string fieldName, string text, List<MarkerIssue> hits)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        string prefix = string.IsNullOrEmpty(reqId) ? string.Empty : "[" + reqId + "] ";
        string location = prefix + fieldName;
        // Example: a field holding "  TBD " gives one Info issue with marker and context TBD, and
        // the regex is not run on it.
        if (PlaceholderValues.Contains(text.Trim()))
        {
            string marker = text.Trim();
            hits.Add(new MarkerIssue(
                SeverityFor(marker),
                marker + ": " + prefix + fieldName,
                marker,
                location,
                marker));
            return;
        }

        // Each match adds its own issue, so "[ERROR] x @WARNING" gives one Error and one Warning,
        // both carrying the same excerpt of the whole field.
        foreach (Match m in TagRegex.Matches(text))
        {
            string marker = m.Groups["m"].Value;
            string excerpt = Excerpt(text);
            hits.Add(new MarkerIssue(
                SeverityFor(marker),
                marker + ": " + prefix + excerpt,
                marker,
                location,
                excerpt));
        }
    }

    private static string FlattenRichText(RichTextSection section)
    {
        if (section == null)
        {
            return string.Empty;
        }

        // Writes the section under a temporary element and reads XElement.Value, the concatenated
        // text of all descendant text nodes, so markup is dropped.
        XElement holder = new XElement("Value");
        section.SaveTo(holder);
        return holder.Value;
    }

    private static EIssueSeverity SeverityFor(string marker)
    {
        switch (marker.ToUpperInvariant())
        {
            case "ERROR":
                return EIssueSeverity.Error;
            case "WARNING":
                return EIssueSeverity.Warning;
            default:
                return EIssueSeverity.Info;
        }
    }

    private static string Excerpt(string text)
    {
        // Collapses whitespace runs to single spaces, then cuts at 120 characters: a 200-character
        // field becomes its first 120 characters plus an ellipsis.
        string flat = Regex.Replace(text, @"\s+", " ").Trim();
        return flat.Length > 120 ? flat.Substring(0, 120) + "…" : flat;
    }
}
