/*
 * Turns EAGLE schematic XML text into a ParsedDesign in three passes over the first schematic
 * element. The first pass maps each library, deviceset and device triple to its package name. The
 * second adds one component per named part outside the symbol-only libraries, looking up its
 * package in that map and copying its attributes. The third gathers nets from pinref elements. The
 * map must be complete before parts are read, because a part names only its device, and Reconcile
 * runs on the finished design.
 */
using System.Xml;
using System.Xml.Linq;

namespace PelteRa.Assessment.Parsers.Schematic;

/// <summary>
/// EAGLE .sch - XML. Parts come from &lt;part&gt; elements, packages from the
/// embedded libraries, and the netlist from &lt;net&gt;&lt;pinref/&gt;&lt;/net&gt;.
/// </summary>
public static class EagleSchematicParser
{
    /// <summary>Eagle libraries that are symbols, not toleranced parts. </summary>
    private static readonly HashSet<string> SkipLibraries =
        new(StringComparer.OrdinalIgnoreCase)
            { "supply1", "supply2", "frames", "frame" };

    public static ParsedDesign Parse(string text, string sourceFile)
    {
        var design = new ParsedDesign { SourceFormat = "eagle", SourceFile = sourceFile };

        // DTD declarations are skipped and no resolver is set, so loading reads only the given
        // text.
        XmlReaderSettings s = new() { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
        XDocument doc;
        using (XmlReader rd = XmlReader.Create(new StringReader(text), s))
            doc = XDocument.Load(rd);

        // The element may sit at any depth; only the first one found is used, and a file without
        // one throws FormatException.
        XElement? schematic = doc.Descendants("schematic").FirstOrDefault();
        if (schematic == null)
            throw new System.FormatException("Eagle: no <schematic> element");

        // 1. Build a lookup of library -> deviceset -> device -> package.
        Dictionary<(string Library, string DeviceSet, string Device), string> devicePackages = new();
        foreach (XElement library in schematic.Descendants("library"))
        {
            string libName = library.Attribute("name")?.Value ?? string.Empty;
            foreach (XElement deviceset in library.Descendants("deviceset"))
            {
                string dsName = deviceset.Attribute("name")?.Value ?? string.Empty;
                foreach (XElement device in deviceset.Descendants("device"))
                {
                    string devName = device.Attribute("name")?.Value ?? string.Empty;
                    string pkg = device.Attribute("package")?.Value ?? string.Empty;
                    // Missing names become empty strings and still form keys; a later device with
                    // the same triple overwrites the earlier package.
                    devicePackages[(libName, dsName, devName)] = pkg;
                }
            }
        }

        // 2. Extract parts and their attributes.
        foreach (XElement part in schematic.Descendants("part"))
        {
            string designator = part.Attribute("name")?.Value ?? string.Empty;
            if (string.IsNullOrEmpty(designator))
                continue;

            string library = part.Attribute("library")?.Value ?? string.Empty;
            // The set ignores case, so a part from "SUPPLY1" is skipped as well.
            if (SkipLibraries.Contains(library))
                continue;

            string deviceSet = part.Attribute("deviceset")?.Value ?? string.Empty;
            string device = part.Attribute("device")?.Value ?? string.Empty;
            // With no matching device, pkg stays null and NullIfEmpty leaves Footprint null.
            devicePackages.TryGetValue((library, deviceSet, device), out string? pkg);

            // The deviceset name fills both PartType and LibraryReference.
            ParsedComponent comp = new()
            {
                Designator = designator,
                Value = NullIfEmpty(part.Attribute("value")?.Value),
                Footprint = NullIfEmpty(pkg),
                PartType = NullIfEmpty(deviceSet),
                LibraryReference = NullIfEmpty(deviceSet),
                Library = NullIfEmpty(library),
            };

            foreach (XElement attr in part.Elements("attribute"))
            {
                string attrName = attr.Attribute("name")?.Value ?? string.Empty;
                string? attrValue = attr.Attribute("value")?.Value;
                if (attrName.Length == 0) continue;
                // The raw attribute is kept even when its value is null, and a repeated name
                // overwrites the earlier entry.
                comp.Properties["attribute:" + attrName] = attrValue;
                Promote(comp, attrName, attrValue);
            }
            design.Components.Add(comp);
        }

        // 3. Reconstruct the logical netlist from <net><pinref/></net>.
        Dictionary<string, ParsedNet> netByName = new(StringComparer.Ordinal);
        foreach (XElement net in schematic.Descendants("net"))
        {
            string netName = net.Attribute("name")?.Value ?? string.Empty;
            if (netName.Length == 0)
                continue;

            // Net elements sharing a name, compared ordinally, add their pins to one ParsedNet, so
            // "GND" and "gnd" stay separate nets.
            if (!netByName.TryGetValue(netName, out ParsedNet? parsedNet))
            {
                parsedNet = new ParsedNet { Name = netName };
                netByName[netName] = parsedNet;
                design.Nets.Add(parsedNet);
            }

            foreach (XElement pinref in net.Descendants("pinref"))
            {
                string designator = pinref.Attribute("part")?.Value ?? string.Empty;
                if (designator.Length == 0)
                    continue;
                // A missing pin attribute becomes an empty pin rather than skipping the node.
                string pin = pinref.Attribute("pin")?.Value ?? string.Empty;
                parsedNet.Nodes.Add(new ParsedNetNode
                {
                    Designator = designator,
                    Pin = pin,
                });
            }
        }

        // This runs only after both components and nets are filled in.
        design.Reconcile();
        return design;
    }

    // -- attribute promotion -----------------------------------------

    /// <summary>Map recognized Eagle attribute names to canonical BOM fields.</summary>
    private static void Promote(ParsedComponent comp,
                                 string name,
                                 string? value)
    {
        if (string.IsNullOrEmpty(value))
            return;

        // With ??=, the first matching attribute in document order wins; for "MFR" followed by
        // "Manufacturer", the MFR value stays.
        switch (name.ToLowerInvariant())
        {
            case "manufacturer":
            case "mfg":
            case "mfr":
            case "mf":
                comp.Manufacturer ??= value;
                break;
            case "mpn":
            case "manufacturer part number":
            case "manufacturer_pn":
            case "mpn1":
                comp.Mpn ??= value;
                break;
            case "desc":
            case "description":
                comp.Description ??= value;
                break;
        }
    }

    /// <summary>
    /// Whitespace-only text also maps to null.
    /// </summary>
    private static string? NullIfEmpty(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s;
}
