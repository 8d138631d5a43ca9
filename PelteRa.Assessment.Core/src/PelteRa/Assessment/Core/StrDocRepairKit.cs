using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace PelteRa.Assessment.Core;

/// <summary>
/// Check &amp; Repair for a structured document (<c>.strdoc</c>). <see cref="Analyze"/> never throws:
/// it reports what keeps the file from loading, or what it loads with, against the rules the
/// document loader applies - well-formed XML, a <c>StructuredDocument</c> root of a scheme version
/// this build reads, exactly one <c>Configuration</c>, GUID identifiers, items of a configured type
/// and at most one value per defined attribute. <see cref="Repair"/> applies the chosen
/// deterministic fixes and writes the file back in canonical form (see
/// <see cref="StrDocXmlEditor"/>); the caller takes the backup.
/// </summary>
public static class StrDocRepairKit
{
    // Diagnostic codes; they are program keys and do not change with the wording.
    public const string UNREADABLE = "unreadable";
    public const string MALFORMED_XML = "malformed-xml";
    public const string WRONG_ROOT = "wrong-root";
    public const string SCHEME_VERSION = "scheme-version";
    public const string NO_CONFIGURATION = "no-configuration";
    public const string DUPLICATE_CONFIGURATION = "duplicate-configuration";
    public const string INVALID_DOCUMENT_ID = "invalid-document-id";
    public const string SHARED_DOCUMENT_ID = "shared-document-id";
    public const string UNKNOWN_ITEM_TYPE = "unknown-item-type";
    public const string INVALID_ITEM_ID = "invalid-item-id";
    public const string DUPLICATE_ITEM_ID = "duplicate-item-id";
    public const string UNDEFINED_ATTRIBUTE = "undefined-attribute";
    public const string DUPLICATE_ATTRIBUTE = "duplicate-attribute";

    private const string ROOT_TAGNAME = "StructuredDocument";
    private const string CONFIGURATION_TAGNAME = "Configuration";
    private const string ITEM_TYPE_TAGNAME = "ItemType";
    private const string ATTRIBUTE_DEF_TAGNAME = "AttributeDef";
    private const string ITEM_TAGNAME = "Item";
    private const string ATTRIBUTE_TAGNAME = "Attribute";
    private const string SCHEME_VERSION_ATTRNAME = "scheme-version";
    private const int SUPPORTED_SCHEME_VERSION = 1;

    /// <summary>A diagnostic and the fixes that act on the scanned tree.</summary>
    private sealed record Finding(StrDocDiagnostic Diagnostic, Action? Fix = null, Action? AlternateFix = null);

    /// <summary>Scans the file and lists its problems in document order.</summary>
    public static StrDocHealthReport Analyze(string path, string? projectRoot)
    {
        var report = new StrDocHealthReport();
        var doc = TryLoad(path, report);
        if (doc is not null)
        {
            report.Diagnostics.AddRange(Scan(doc, path, projectRoot, report).Select(f => f.Diagnostic));
        }
        return report;
    }

    /// <summary>
    /// Applies the chosen fixes. The file is scanned again first, so a choice is matched by its
    /// Code and Key against what is on disk now; a choice that no longer matches is logged and
    /// skipped. The file is written once, and only when a fix was applied.
    /// </summary>
    public static StrDocRepairResult Repair(string path, string? projectRoot, IEnumerable<RepairChoice> choices)
    {
        var result = new StrDocRepairResult();
        var report = new StrDocHealthReport();
        var doc = TryLoad(path, report);
        if (doc is null)
        {
            result.Log.Add("Nothing repaired: " + report.Diagnostics[0].Message);
            return result;
        }

        var findings = Scan(doc, path, projectRoot, report);
        foreach (var choice in choices)
        {
            var finding = findings.FirstOrDefault(f => f.Diagnostic.Code == choice.Code && f.Diagnostic.Key == choice.Key);
            if (finding?.Fix is null)
            {
                result.Log.Add($"Skipped {choice.Code} ({choice.Key}): not found, or no automatic fix.");
                continue;
            }
            // An alternate asked for where the diagnostic has none falls back to the standard fix.
            var alternate = choice.UseAlternate && finding.AlternateFix is not null;
            (alternate ? finding.AlternateFix! : finding.Fix)();
            result.Log.Add(finding.Diagnostic.Message + " Fixed: " +
                (alternate ? finding.Diagnostic.AlternateFixDescription : finding.Diagnostic.FixDescription));
            result.Changed = true;
        }

        if (result.Changed)
        {
            StrDocXmlEditor.SaveAtomicDocument(doc, path);
        }
        return result;
    }

    private static XDocument? TryLoad(string path, StrDocHealthReport report)
    {
        try
        {
            return XDocument.Load(path, LoadOptions.SetLineInfo);
        }
        catch (XmlException ex)
        {
            // XmlException names the line where parsing stopped; 0 means it could not tell.
            report.Diagnostics.Add(new StrDocDiagnostic(MALFORMED_XML, "document", ERepairSeverity.Error,
                "The file is not well-formed XML: " + ex.Message, ex.LineNumber > 0 ? ex.LineNumber : null, null));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            report.Diagnostics.Add(new StrDocDiagnostic(UNREADABLE, "document", ERepairSeverity.Error,
                "The file cannot be read: " + ex.Message, null, null));
        }
        return null;
    }

    private static List<Finding> Scan(XDocument doc, string path, string? projectRoot, StrDocHealthReport report)
    {
        var findings = new List<Finding>();
        var root = doc.Root!;
        if (root.Name.LocalName != ROOT_TAGNAME)
        {
            findings.Add(new Finding(new StrDocDiagnostic(WRONG_ROOT, "document", ERepairSeverity.Error,
                $"The root element is <{root.Name.LocalName}>, not <{ROOT_TAGNAME}>: this is not a structured document.",
                LineOf(root), null)));
            return findings;
        }
        report.ItemCount = root.Elements(ITEM_TAGNAME).Count();

        // A missing scheme version is an old file and loads; a newer or unreadable one does not.
        var scheme = (string?)root.Attribute(SCHEME_VERSION_ATTRNAME);
        if (scheme is not null && (!int.TryParse(scheme, out var version) || version > SUPPORTED_SCHEME_VERSION))
        {
            findings.Add(new Finding(new StrDocDiagnostic(SCHEME_VERSION, "document", ERepairSeverity.Error,
                $"The document has scheme version '{scheme}', which this version cannot read.", LineOf(root), null)));
        }

        var documentId = (string?)root.Attribute("id");
        Action newDocumentId = () => root.SetAttributeValue("id", Guid.NewGuid().ToString("D"));
        if (documentId is not null && !Guid.TryParse(documentId, out _))
        {
            findings.Add(new Finding(new StrDocDiagnostic(INVALID_DOCUMENT_ID, "document", ERepairSeverity.Error,
                $"The document identifier '{documentId}' is not a GUID.", LineOf(root),
                "Give the document a new unique identifier"), newDocumentId));
        }
        else if (documentId is not null && projectRoot is not null)
        {
            // The model marks two documents with one identifier as an error and resolves links to neither.
            var others = OtherDocumentsWithId(projectRoot, path, documentId);
            if (others.Count > 0)
            {
                findings.Add(new Finding(new StrDocDiagnostic(SHARED_DOCUMENT_ID, "document", ERepairSeverity.Error,
                    $"The document identifier is also used by {string.Join(", ", others)}.", LineOf(root),
                    "Give this document a new unique identifier"), newDocumentId));
            }
        }

        var configurations = root.Elements(CONFIGURATION_TAGNAME).ToList();
        if (configurations.Count == 0)
        {
            findings.Add(new Finding(new StrDocDiagnostic(NO_CONFIGURATION, "document", ERepairSeverity.Error,
                "The document has no <Configuration>, so its item types are unknown.", LineOf(root), null)));
            return findings;
        }
        var itemTypes = configurations[0].Elements(ITEM_TYPE_TAGNAME).ToList();
        report.ItemTypeCount = itemTypes.Count;
        if (configurations.Count > 1)
        {
            // The items are judged against one configuration only, so they wait until one stands.
            findings.Add(new Finding(new StrDocDiagnostic(DUPLICATE_CONFIGURATION, "document", ERepairSeverity.Error,
                    $"The document has {configurations.Count} <Configuration> elements; only one is allowed.",
                    LineOf(configurations[1]), "Keep the first configuration", "Keep the last configuration"),
                () => configurations.Skip(1).ToList().ForEach(c => c.Remove()),
                () => configurations.SkipLast(1).ToList().ForEach(c => c.Remove())));
            return findings;
        }

        var seenIds = new HashSet<Guid>();
        var index = 0;
        foreach (var item in root.Elements(ITEM_TAGNAME).ToList())
        {
            index++;
            ScanItem(item, index, configurations[0], itemTypes, seenIds, findings);
        }
        return findings;
    }

    private static void ScanItem(XElement item, int index, XElement configuration, List<XElement> itemTypes,
        HashSet<Guid> seenIds, List<Finding> findings)
    {
        var key = $"item[{index}]";
        var line = LineOf(item);

        var id = (string?)item.Attribute("id");
        Action newItemId = () => item.SetAttributeValue("id", Guid.NewGuid().ToString("D"));
        var guid = Guid.Empty;
        if (id is not null && !Guid.TryParse(id, out guid))
        {
            findings.Add(new Finding(new StrDocDiagnostic(INVALID_ITEM_ID, key, ERepairSeverity.Error,
                $"Item {index} has the identifier '{id}', which is not a GUID.", line,
                "Give the item a new unique identifier"), newItemId));
        }
        else if (id is not null && !seenIds.Add(guid))
        {
            // The first item keeps the identifier, so links made to it still land on it.
            findings.Add(new Finding(new StrDocDiagnostic(DUPLICATE_ITEM_ID, key, ERepairSeverity.Warning,
                $"Item {index} repeats the identifier of an earlier item.", line,
                "Give this item a new unique identifier"), newItemId));
        }

        var typeName = (string?)item.Attribute("type");
        var itemType = itemTypes.FirstOrDefault(t => (string?)t.Attribute("name") == typeName);
        if (itemType is null)
        {
            // Its attributes are not judged until the item has a type to judge them by.
            if (typeName is null)
            {
                findings.Add(new Finding(new StrDocDiagnostic(UNKNOWN_ITEM_TYPE, key, ERepairSeverity.Error,
                    $"Item {index} has no item type.", line, "Remove the item"), item.Remove));
            }
            else
            {
                findings.Add(new Finding(new StrDocDiagnostic(UNKNOWN_ITEM_TYPE, key, ERepairSeverity.Error,
                        $"Item {index} is of type '{typeName}', which the configuration does not define.", line,
                        $"Add an item type '{typeName}' to the configuration", "Remove the item"),
                    () => AddOnce(configuration, ITEM_TYPE_TAGNAME, typeName, null), item.Remove));
            }
            return;
        }

        var attributes = item.Elements(ATTRIBUTE_TAGNAME).ToList();
        var position = 0;
        foreach (var attribute in attributes)
        {
            position++;
            var name = (string?)attribute.Attribute("name");
            if (name is null)
            {
                findings.Add(new Finding(new StrDocDiagnostic(UNDEFINED_ATTRIBUTE, $"{key}/attribute#{position}",
                    ERepairSeverity.Error, $"Item {index} holds an attribute value without a name.", LineOf(attribute),
                    "Remove the attribute value"), attribute.Remove));
            }
            else if (!itemType.Elements(ATTRIBUTE_DEF_TAGNAME).Any(d => (string?)d.Attribute("name") == name))
            {
                findings.Add(new Finding(new StrDocDiagnostic(UNDEFINED_ATTRIBUTE, $"{key}/attribute#{position}",
                        ERepairSeverity.Error,
                        $"Item {index} has a value for '{name}', which item type '{typeName}' does not define.",
                        LineOf(attribute), "Remove the attribute value",
                        $"Define '{name}' as a plain-text attribute of '{typeName}'"),
                    attribute.Remove, () => AddOnce(itemType, ATTRIBUTE_DEF_TAGNAME, name, "PlainText")));
            }
        }

        // One value per defined attribute; the duplicates of an undefined name are already reported.
        foreach (var group in attributes.Where(a => a.Attribute("name") is not null)
                     .GroupBy(a => (string)a.Attribute("name")!, StringComparer.Ordinal).Where(g => g.Count() > 1))
        {
            var copies = group.ToList();
            if (!itemType.Elements(ATTRIBUTE_DEF_TAGNAME).Any(d => (string?)d.Attribute("name") == group.Key))
            {
                continue;
            }
            findings.Add(new Finding(new StrDocDiagnostic(DUPLICATE_ATTRIBUTE, $"{key}/{group.Key}", ERepairSeverity.Error,
                    $"Item {index} has {copies.Count} values for '{group.Key}'; only one is allowed.", LineOf(copies[1]),
                    "Keep the first value", "Keep the last value"),
                () => copies.Skip(1).ToList().ForEach(a => a.Remove()),
                () => copies.SkipLast(1).ToList().ForEach(a => a.Remove())));
        }
    }

    /// <summary>
    /// Adds a named child with a new identifier unless one of that name is already there, so two
    /// fixes asking for the same definition add it once.
    /// </summary>
    private static void AddOnce(XElement parent, string tagName, string name, string? type)
    {
        if (parent.Elements(tagName).Any(e => (string?)e.Attribute("name") == name))
        {
            return;
        }
        var element = new XElement(tagName, new XAttribute("id", Guid.NewGuid().ToString("D")), new XAttribute("name", name));
        if (type is not null)
        {
            element.SetAttributeValue("type", type);
        }
        parent.Add(element);
    }

    /// <summary>The project-relative paths of the other structured documents carrying this root id.</summary>
    private static List<string> OtherDocumentsWithId(string projectRoot, string path, string documentId)
    {
        var others = new List<string>();
        if (!Directory.Exists(projectRoot))
        {
            return others;
        }
        var self = Path.GetFullPath(path);
        foreach (var file in Directory.EnumerateFiles(projectRoot, "*.strdoc", SearchOption.AllDirectories))
        {
            // An unreadable neighbour gives a null id and is simply not a match.
            if (!string.Equals(Path.GetFullPath(file), self, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(StrDocXmlEditor.GetDocumentId(file), documentId, StringComparison.OrdinalIgnoreCase))
            {
                others.Add(Path.GetRelativePath(projectRoot, file));
            }
        }
        return others;
    }

    private static int? LineOf(XObject node) =>
        node is IXmlLineInfo info && info.HasLineInfo() ? info.LineNumber : null;
}
