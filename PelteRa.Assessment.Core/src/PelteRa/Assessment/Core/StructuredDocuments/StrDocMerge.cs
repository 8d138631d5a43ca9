/*
 * Merges three revisions of an XML structure document (base, mine and theirs) into one, matching
 * Item elements by key and reconciling their Attribute children one by one. Each revision is
 * parsed, indexed by item key, and paired with a Reader that normalises attribute values using
 * that revision's own type and choice tables, so values that differ only in raw form compare
 * equal. The output starts as a copy of mine and is edited in place: items or attributes are
 * removed, added or replaced as the three-way rules and the caller's chooser decide. Each conflict
 * is recorded and handed to the chooser as soon as it is found, and automatic decisions are logged
 * as text in the result.
 */
using System.Xml;
using System.Xml.Linq;

namespace PelteRa.Assessment.Core.StructuredDocuments;

/// <summary>
/// Semantic three-way merge of two <c>.str</c> structure documents against their common base.
///
/// Merges keyed on the <b>stable item ID</b> (the <c>id</c> attribute, else the <c>ReqID</c>
/// value). Two items with the same ID edited in different places merge per-attribute: one side
/// changed → take it; both changed to the same value → fine; both changed differently → a conflict.
///
/// Attribute values are compared in <b>normalised</b> form (<see cref="StrDocModel"/>). The
/// merged document preserves the mine document as its base.
/// </summary>
public static class StrDocMerge
{
    /// <summary>
    /// With no resolver, every conflict keeps mine; otherwise the resolver's answer is wrapped into
    /// a MergeChoice built from the resolution alone.
    /// </summary>
    public static StrDocMergeResult Merge(string baseXml, string mineXml, string theirsXml,
        Func<StrDocConflict, MergeResolution>? resolver = null) =>
        Merge(baseXml, mineXml, theirsXml,
              resolver is null ? _ => MergeChoice.Mine : c => new MergeChoice(resolver(c)));

    /// <summary>Merge with a full <see cref="MergeChoice"/> per conflict (custom text).</summary>
    public static StrDocMergeResult Merge(string baseXml, string mineXml, string theirsXml,
        Func<StrDocConflict, MergeChoice> chooser)
    {
        XDocument baseDoc = XDocument.Parse(baseXml);
        XDocument mineDoc = XDocument.Parse(mineXml);
        XDocument theirsDoc = XDocument.Parse(theirsXml);
        // The merged document is a deep copy of mine, so edits below never touch mineDoc, which
        // stays the reference for comparisons.
        var merged = new XDocument(mineDoc);

        XElement baseRoot = baseDoc.Root!, mineRoot = mineDoc.Root!, theirsRoot = theirsDoc.Root!,
                 mergedRoot = merged.Root!;

        // One reader per revision: each normalises with the type and choice definitions read from
        // its own root, since the three revisions may define them differently.
        var baseN = new Reader(baseRoot);
        var mineN = new Reader(mineRoot);
        var theirsN = new Reader(theirsRoot);

        var baseItems = ItemsById(baseRoot);
        var mineItems = ItemsById(mineRoot);
        var theirsItems = ItemsById(theirsRoot);
        // Indexing the copy gives the same keys as mine, positional ones included, so
        // mergedItems[id] is the counterpart of mineItems[id].
        var mergedItems = ItemsById(mergedRoot);

        var conflicts = new List<StrDocConflict>();
        var autoMerged = new List<string>();

        // Keys are visited once each, in first-seen order across base, mine, then theirs. A key
        // only in base was deleted on both sides, falls through every branch and stays absent.
        foreach (string id in baseItems.Keys.Concat(mineItems.Keys).Concat(theirsItems.Keys).Distinct())
        {
            bool inMine = mineItems.ContainsKey(id);
            bool inBase = baseItems.TryGetValue(id, out XElement? baseItem);
            bool inTheirs = theirsItems.TryGetValue(id, out XElement? theirsItem);

            // Present on both sides, the item is merged per attribute even when base lacks it;
            // then both sides added it and any differing value is a conflict.
            if (inMine && inTheirs)
            {
                MergeAttributes(id, mergedItems[id], baseItem, mineItems[id], theirsItem!,
                                baseN, mineN, theirsN, chooser, conflicts, autoMerged);
            }
            else if (inMine && !inTheirs)
            {
                // Theirs deleted the item. If mine changed it since base, this is a modify/delete
                // conflict where only a Theirs resolution removes it; any other resolution keeps
                // mine's version.
                if (inBase && !SameItem(baseItem!, mineItems[id], baseN, mineN))
                {
                    var c = new StrDocConflict(id, TypeOf(mineItems[id]), "*", "(item)", "(modified)", "(deleted)");
                    conflicts.Add(c);
                    if (chooser(c).Resolution == MergeResolution.Theirs) mergedItems[id].Remove();
                }
                else if (inBase)
                {
                    mergedItems[id].Remove();
                    autoMerged.Add($"item {id}: removed (matched theirs)");
                }
                // else: mine added it — theirs didn't know; kept.
            }
            else if (!inMine && inTheirs)
            {
                // Mine lacks the item: if base lacks it too, theirs added it; otherwise mine
                // deleted it, and that deletion stands unless theirs had modified the item.
                if (!inBase)
                {
                    // Added items are appended after the root's last child, not at theirs'
                    // position.
                    mergedRoot.Add(new XElement(theirsItem!));
                    autoMerged.Add($"item {id}: added (from theirs)");
                }
                else if (!SameItem(baseItem!, theirsItem!, baseN, theirsN))
                {
                    // The same conflict the other way round; only a Theirs resolution brings back
                    // a copy of theirs' item, again appended at the end.
                    var c = new StrDocConflict(id, TypeOf(theirsItem!), "*", "(item)", "(deleted)", "(modified)");
                    conflicts.Add(c);
                    if (chooser(c).Resolution == MergeResolution.Theirs)
                        mergedRoot.Add(new XElement(theirsItem!));
                }
            }
        }

        return new StrDocMergeResult(Serialize(merged), conflicts, autoMerged);
    }

    /// <summary>
    /// A value missing from a revision reads as null, so adding or removing an attribute is handled
    /// as a change like any other.
    /// </summary>
    private static void MergeAttributes(string id, XElement mergedItem,
        XElement? baseItem, XElement mineItem, XElement theirsItem,
        Reader baseN, Reader mineN, Reader theirsN, Func<StrDocConflict, MergeChoice> chooser,
        List<StrDocConflict> conflicts, List<string> autoMerged)
    {
        string type = TypeOf(mineItem);

        // Values are compared in normalised form, but the raw element is what gets taken or kept.
        foreach (string name in AttrNames(baseItem).Concat(AttrNames(mineItem)).Concat(AttrNames(theirsItem))
                                                    .Distinct(StringComparer.Ordinal))
        {
            string? baseValue = baseItem is null ? null : baseN.Value(baseItem, name);
            string? mineValue = mineN.Value(mineItem, name);
            string? theirsValue = theirsN.Value(theirsItem, name);

            // Equal normalised values count as agreement even if the raw text differs; merged then
            // keeps mine's raw element.
            if (string.Equals(mineValue, theirsValue, StringComparison.Ordinal)) continue; // agree

            // Example: base "A", mine "A", theirs "B" gives "B". If theirs removed the attribute,
            // its element is null and SetAttribute removes it from the merged item.
            if (string.Equals(mineValue, baseValue, StringComparison.Ordinal))
            {
                // only theirs changed → take theirs
                SetAttribute(mergedItem, name, AttrElement(theirsItem, name));
                autoMerged.Add($"item {id}.{name}: took theirs");
                continue;
            }
            // Example: base "A", mine "B", theirs "A" keeps "B" with no log entry; base "A", mine
            // "B", theirs "C" reaches the conflict below.
            if (string.Equals(theirsValue, baseValue, StringComparison.Ordinal)) continue; // only mine changed — already in merged

            // both changed, differently → conflict
            var conflict = new StrDocConflict(id, type, name, baseValue, mineValue, theirsValue);
            conflicts.Add(conflict);
            MergeChoice choice = chooser(conflict);
            switch (choice.Resolution)
            {
                case MergeResolution.Mine:
                    break; // merged already holds mine
                case MergeResolution.Theirs:
                    SetAttribute(mergedItem, name, AttrElement(theirsItem, name));
                    break;
                case MergeResolution.Base:
                    // When base had no such item or attribute, AttrElement returns null and the
                    // attribute is removed from the merged item.
                    SetAttribute(mergedItem, name, AttrElement(baseItem, name));
                    break;
                case MergeResolution.Custom:
                    // The custom text goes into a copy of the attribute's element from mine, else
                    // theirs, else base, so its other XML attributes carry over.
                    SetAttributeText(mergedItem, name, choice.CustomText ?? string.Empty,
                                     AttrElement(mineItem, name) ?? AttrElement(theirsItem, name)
                                                                ?? AttrElement(baseItem, name));
                    break;
            }
        }
    }

    /// <summary>Replace (or remove) a named <c>&lt;Attribute&gt;</c> element in place.</summary>
    private static void SetAttribute(XElement item, string name, XElement? source)
    {
        // A null source means the chosen revision lacks the attribute, so it is removed. An
        // existing element is replaced where it stands; a new one is appended after the item's
        // other children.
        XElement? existing = AttrElement(item, name);
        if (source is null) { existing?.Remove(); return; }
        if (existing is not null) existing.ReplaceWith(new XElement(source));
        else item.Add(new XElement(source));
    }

    /// <summary>Replace an attribute's value with free text, preserving the (value) shape of
    /// whichever revision it came from.</summary>
    private static void SetAttributeText(XElement item, string name, string text, XElement? shape)
    {
        // Without any shape, a bare Attribute element named after the attribute is built, which
        // then takes the child-Value form.
        var fresh = shape is not null ? new XElement(shape)
            : new XElement("Attribute", new XAttribute("name", name));
        // Two shapes are kept. Example: a shape with value="x" and text "y" gives value="y" with
        // any Value child dropped; a shape without a value attribute gets its Value child replaced
        // by one holding "y".
        if (fresh.Attribute("value") is not null)
        {
            fresh.SetAttributeValue("value", text);
            fresh.Element("Value")?.Remove();
        }
        else
        {
            fresh.Element("Value")?.Remove();
            fresh.Add(new XElement("Value", text));
        }
        SetAttribute(item, name, fresh);
    }

    /// <summary>
    /// Matching is case-sensitive and takes the first Attribute with that name, so later ones with
    /// the same name are ignored.
    /// </summary>
    private static XElement? AttrElement(XElement? item, string name) =>
        item?.Elements("Attribute").FirstOrDefault(a => string.Equals((string?)a.Attribute("name"), name, StringComparison.Ordinal));

    private static IEnumerable<string> AttrNames(XElement? item) =>
        item is null ? Enumerable.Empty<string>()
                     : item.Elements("Attribute").Select(a => (string?)a.Attribute("name")).Where(n => n is not null)!;

    /// <summary>
    /// Compares normalised values over the union of both items' attribute names; an attribute
    /// present on one side only makes them differ. The item's own XML attributes, such as type, are
    /// not compared.
    /// </summary>
    private static bool SameItem(XElement a, XElement b, Reader ra, Reader rb) =>
        AttrNames(a).Concat(AttrNames(b)).Distinct(StringComparer.Ordinal)
            .All(n => string.Equals(ra.Value(a, n), rb.Value(b, n), StringComparison.Ordinal));

    private static string TypeOf(XElement item) => (string?)item.Attribute("type") ?? string.Empty;

    /// <summary>
    /// Keys are compared ordinally. With duplicate keys the later item overwrites the earlier one
    /// in the map, so only the last is merged.
    /// </summary>
    private static Dictionary<string, XElement> ItemsById(XElement root)
    {
        var map = new Dictionary<string, XElement>(StringComparer.Ordinal);
        // An item without an id attribute gets a synthetic key: its ReqID value, else its position.
        int index = 0;
        foreach (XElement item in root.Elements("Item"))
        {
            // The index counts every Item, including those with an id, so a positional key is the
            // item's place among all items.
            string? id = (string?)item.Attribute("id") ?? Synthetic(item, index);
            map[id] = item;
            index++;
        }
        return map;
    }

    private static string Synthetic(XElement item, int index)
    {
        XElement? reqAttr = item.Elements("Attribute")
            .FirstOrDefault(a => string.Equals((string?)a.Attribute("name"), "ReqID", StringComparison.OrdinalIgnoreCase));
        // The ReqID attribute is found case-insensitively, unlike AttrElement; a child Value
        // element is preferred over a value XML attribute.
        string? reqId = reqAttr?.Element("Value")?.Value ?? (string?)reqAttr?.Attribute("value");
        // Example: ReqID " R-7 " gives "reqid:R-7"; a missing or blank ReqID on the third item
        // gives "pos:2", so such items are matched across revisions by position only.
        return string.IsNullOrWhiteSpace(reqId) ? $"pos:{index}" : "reqid:" + reqId.Trim();
    }

    private static string Serialize(XDocument doc)
    {
        var sw = new StringWriter();
        var settings = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true };
        using (XmlWriter w = XmlWriter.Create(sw, settings)) doc.Save(w);
        // The writer's own declaration is omitted because a StringWriter reports UTF-16; a UTF-8
        // declaration ending in CRLF is prepended instead.
        return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" + sw;
    }

    private sealed class Reader
    {
        private readonly Dictionary<string, string> m_types;
        private readonly Dictionary<string, Dictionary<string, string>> m_choices;

        public Reader(XElement root)
        {
            m_types = StrDocModel.ReadAttributeTypes(root);
            m_choices = StrDocModel.ReadChoices(root);
        }

        public string? Value(XElement item, string name)
        {
            XElement? el = AttrElement(item, name);
            if (el is null) return null;
            // Attributes with no declared type are normalised as PlainText; choices are null when
            // none are defined for the name.
            string type = m_types.TryGetValue(name, out string? t) ? t : "PlainText";
            return StrDocModel.Normalise(el, type, m_choices.GetValueOrDefault(name));
        }
    }
}
