/*
 * Reads a KiCad S-expression netlist into a ParsedDesign. SExpr tokenises and parses the text, the
 * root must be an (export ...) list, and each top-level form is dispatched by its head atom. A
 * (version) form goes into Metadata, each (comp) in (components) becomes a ParsedComponent and
 * each (net) in (nets) becomes a ParsedNet. Entries without a ref or name are skipped and noted in
 * Warnings. Reconcile runs once, after everything has been collected.
 */
using System;
using System.Linq;

namespace PelteRa.Assessment.Parsers.Netlist
{
    /// <summary>
    /// KiCad <b>KiCad EDA Netlist Format</b> — the <c>(export (version D) ...)</c>
    /// S-expression with <c>(components ...)</c> and <c>(nets ...)</c> sections.
    /// </summary>
    public static class KiCadNetlistParser
    {
        public static ParsedDesign Parse(string text, string sourceFile)
        {
            var design = new ParsedDesign { SourceFormat = "kicad", SourceFile = sourceFile };

            var tokens = SExpr.Tokenise(text);
            if (tokens.Count == 0) throw new FormatException("KiCad: empty netlist");

            var root = SExpr.Parse(tokens) as SList;
            if (root == null || !root.IsTagged("export"))
                throw new FormatException("KiCad: root form is not (export ...)");

            // Skip(1) passes over the "export" head. Items that are atoms, empty lists or lists
            // headed by another list are ignored, and heads the switch does not name fall through
            // silently.
            foreach (SNode item in root.Items.Skip(1))
            {
                if (item is not SList form || form.Items.Count == 0 || form.Items[0] is not SAtom head)
                    continue;

                switch (head.Raw)
                {
                    case "version":
                        // A bare (version) with no value stores null instead of throwing.
                        design.Metadata["version"] = form.Items.Count > 1 ? SExpr.Str(form.Items[1]) : null;
                        break;
                    case "components":
                        foreach (SList comp in form.FindAll("comp"))
                        {
                            ParsedComponent c = ParseComponent(comp, design);
                            // ParseComponent returns null for a comp without a ref, so only
                            // referenced components are added.
                            if (c != null) design.Components.Add(c);
                        }
                        break;
                    case "nets":
                        foreach (SList net in form.FindAll("net"))
                        {
                            ParsedNet n = ParseNet(net, design);
                            if (n != null) design.Nets.Add(n);
                        }
                        break;
                }
            }

            design.Reconcile();
            return design;
        }

        // (comp (ref C6) (value BFM-UM-A-2601-V3GT8) (footprint BFM-UM-A-2601_V3GT8) (description ...)
        //       (libsource (lib ...) (part PCIE-X2) ...) (sheetpath (names /) (tstamps /)) (tstamps ...))
        private static ParsedComponent ParseComponent(SList form, ParsedDesign design)
        {
            string reference = form.KvAtom("ref");
            // A missing or empty ref drops the whole component, including its fields and
            // properties.
            if (string.IsNullOrEmpty(reference)) { design.Warnings.Add("Component without ref; skipped"); return null; }

            var c = new ParsedComponent
            {
                Designator = reference,
                Value = form.KvAtom("value"),
                Footprint = form.KvAtom("footprint"),
                Description = form.KvAtom("description"),
            };

            SList libsource = form.Find("libsource");
            if (libsource != null)
            {
                c.Library = libsource.KvAtom("lib");
                c.LibraryReference = libsource.KvAtom("part");
                // ??= only fills the description when the comp's own (description) is null, so the
                // comp-level text wins over the library's.
                c.Description ??= libsource.KvAtom("description");
            }

            // User fields inside a (fields) form:
            //   (fields (field (name MPN) 110002000745) (field (name Manufacturer) "YAGEO"))
            SList fields = form.Find("fields");
            if (fields != null)
            {
                foreach (SList f in fields.FindAll("field"))
                {
                    // If there is no (name) form, ?. yields null, null > 1 is false, and name
                    // stays null.
                    string name = f.Find("name")?.Items.Count > 1 ? SExpr.Str(f.Find("name")!.Items[1]) : null;
                    // The value is the first child after the head that is not a (name ...) list,
                    // so (field (name MPN) 110002000745) gives the atom 110002000745.
                    SNode valueNode = f.Items.Skip(1).FirstOrDefault(x => !x.IsTagged("name"));
                    string value = valueNode != null ? SExpr.Str(valueNode) : null;
                    if (string.IsNullOrEmpty(name)) continue;

                    // The "field:" prefix keeps these apart from "property:" entries with the same
                    // name.
                    c.Properties["field:" + name] = value;
                    // Fields are promoted before properties, so a field fills Manufacturer or Mpn
                    // first and a later property cannot override it.
                    PromoteField(c, name, value);
                }
            }

            // (property (name ...) (value ...)) forms.
            foreach (SList p in form.FindAll("property"))
            {
                string name = p.KvAtom("name");
                string value = p.KvAtom("value");
                if (string.IsNullOrEmpty(name)) continue;
                c.Properties["property:" + name] = value;
                PromoteField(c, name, value);
            }

            // sheetpath names (or tstamps) give the hierarchical sheet path.
            SList sheetpath = form.Find("sheetpath");
            // names is preferred, and tstamps is used only when names is absent.
            if (sheetpath != null)
                c.Sheet = sheetpath.KvAtom("names") ?? sheetpath.KvAtom("tstamps");

            return c;
        }

        // Copies well-known manufacturer, part-number and description fields onto the component.
        private static void PromoteField(ParsedComponent comp, string name, string value)
        {
            // An empty or null value promotes nothing, though the raw entry is still kept in
            // Properties.
            if (string.IsNullOrEmpty(value)) return;
            // Lower-casing makes the match case-insensitive, so "MPN", "Mpn" and "mpn" all reach
            // the same case.
            switch (name.ToLowerInvariant())
            {
                case "manufacturer" or "mfg" or "mfr":
                    comp.Manufacturer ??= value;
                    break;
                // A field or property literally called "name" is also treated as a part number.
                case "mpn" or "manufacturer part number" or "manufacturer_pn" or "name":
                    comp.Mpn ??= value;
                    break;
                case "description":
                    // Unlike the ??= cases, an empty-string description is also replaced here.
                    if (string.IsNullOrEmpty(comp.Description)) comp.Description = value;
                    break;
            }
        }

        // (net (code 1) (name /ADC_BIAS-) (node (ref C6) (pin 1) (pinfunction BIAS-) (pintype passive)) ...)
        private static ParsedNet ParseNet(SList form, ParsedDesign design)
        {
            string name = form.KvAtom("name");
            if (string.IsNullOrEmpty(name)) { design.Warnings.Add("Net without name; skipped"); return null; }

            // Code is kept as text exactly as it appears, not as a number.
            var net = new ParsedNet { Name = name, Code = form.KvAtom("code") };
            foreach (SList node in form.FindAll("node"))
            {
                string designator = node.KvAtom("ref");
                string pin = node.KvAtom("pin");
                // A node missing its ref or pin is dropped without a warning.
                if (string.IsNullOrEmpty(designator) || string.IsNullOrEmpty(pin)) continue;
                net.Nodes.Add(new ParsedNetNode
                {
                    Designator = designator,
                    Pin = pin,
                    PinFunction = node.KvAtom("pinfunction"),
                    ElectricalType = node.KvAtom("pintype"),
                });
            }
            return net;
        }
    }
}
