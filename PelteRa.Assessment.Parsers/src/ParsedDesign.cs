/*
 * Holds the components, pins and nets read from a schematic in one shape and turns them into a
 * Markdown parts table. Parsers fill the public lists directly, and Reconcile then makes
 * pin-to-net and net-to-pin links agree in both directions, adding the nets, nodes and pins that
 * only one side named. The counts in ToBomSummary include those additions only when Reconcile has
 * run first. The table's rows come from component fields, with the remaining properties condensed
 * by FormatParameters.
 */
using System.Diagnostics.CodeAnalysis;

namespace PelteRa.Assessment.Parsers;

/// <summary>Format-agnostic schematic analyzer output. Run <see cref="Reconcile"/> to link pin nets
/// and net nodes to each other.</summary>
public sealed class ParsedDesign
{
    public string SourceFormat = string.Empty;
    public string SourceFile = string.Empty;
    public Dictionary<string, object?> Metadata = new();
    public List<ParsedComponent> Components = new();
    public List<ParsedNet> Nets = new();
    public List<string> Warnings = new();

    public int PinCount => Components.Sum(c => c.Pins.Count);

    public void Reconcile()
    {
        // A repeated designator or net name keeps only its first entry here, so later duplicate
        // components never receive pins from the second pass and nodes go only to the first net of
        // a repeated name.
        var compByDesignator = Components.GroupBy(c => c.Designator).ToDictionary(g => g.Key, g => g.First());
        var netByName = Nets.GroupBy(n => n.Name).ToDictionary(g => g.Key, g => g.First());

        foreach (var comp in Components)
            foreach (var pin in comp.Pins)
            {
                // Pins with a null or empty net are treated as unconnected and skipped.
                if (string.IsNullOrEmpty(pin.Net)) continue;
                // A pin naming a net the net list lacks creates that net, and updating the map
                // lets later pins reuse it instead of adding a second one.
                if (!netByName.TryGetValue(pin.Net, out var net))
                {
                    net = new ParsedNet { Name = pin.Net };
                    Nets.Add(net);
                    netByName[pin.Net] = net;
                }
                // Nodes stay unique per designator and pin number, so running Reconcile twice adds
                // nothing.
                if (!net.Nodes.Any(nd => nd.Designator == comp.Designator && nd.Pin == pin.Number))
                    net.Nodes.Add(new ParsedNetNode { Designator = comp.Designator, Pin = pin.Number, PinFunction = pin.Name, ElectricalType = pin.ElectricalType });
            }

        // The second pass pushes net nodes back into components; nodes whose designator matches no
        // component are left untouched.
        foreach (var net in Nets)
            foreach (var node in net.Nodes)
                if (compByDesignator.TryGetValue(node.Designator, out var comp))
                {
                    var pin = comp.Pins.FirstOrDefault(p => p.Number == node.Pin);
                    // A node for a pin the component never listed becomes a new pin carrying the
                    // node's function and electrical type.
                    if (pin == null) { pin = new ParsedPin { Number = node.Pin, Name = node.PinFunction, ElectricalType = node.ElectricalType }; comp.Pins.Add(pin); }
                    // An existing net assignment wins, so a pin listed in two nets keeps the one
                    // it already had, or else the first net in list order.
                    pin.Net ??= net.Name;
                    if (pin.Name == null && node.PinFunction != null) pin.Name = node.PinFunction;
                    if (pin.ElectricalType == null && node.ElectricalType != null) pin.ElectricalType = node.ElectricalType;
                }
    }

    /// <summary>
    /// Matched case-insensitively against the key after its first colon; these names repeat the
    /// table's own columns, so they are left out of the Parameters cell.
    /// </summary>
    static readonly HashSet<string> ParamExcluded = new(StringComparer.OrdinalIgnoreCase)
    { "comment","value","footprint","description","mpn","manufacturer","manufacturer ref","manufacturer reference",
      "manufacturer part number","manufacturerpartnumber","manufacturer_part_number","supplier part number",
      "supplier part number 1","reference","designitemid","libreference","designator" };

    /// <summary>Reviewer-facing BOM table derived from the components, generated deterministically.
    /// Net membership deliberately omitted.</summary>
    public string ToBomSummary()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Source format: {SourceFormat}. Components: {Components.Count}, nets: {Nets.Count}, pins: {PinCount}.");
        sb.AppendLine();
        sb.AppendLine("| Designator | Value | Type | Footprint | MPN | Manufacturer | Description | Parameters |");
        sb.AppendLine("|---|---|---|---|---|---|---|---|");
        // Ordinal sorting keeps row order stable between runs, e.g. C10 comes before C2 because
        // '1' sorts below '2'.
        foreach (var c in Components.OrderBy(c => c.Designator, StringComparer.Ordinal))
            sb.AppendLine($"| {Cell(c.Designator)} | {Cell(c.Value)} | {Cell(c.PartType)} | {Cell(c.Footprint)} | {Cell(c.Mpn)} | {Cell(c.Manufacturer)} | {Cell(c.Description)} | {Cell(FormatParameters(c))} |");
        // Only the first ten warnings are printed.
        if (Warnings.Count > 0)
        { sb.AppendLine(); sb.AppendLine("Parser warnings: " + string.Join("; ", Warnings.Take(10))); }
        return sb.ToString();
    }

    /// <summary>
    /// Escaping the pipe keeps cell text from splitting a Markdown column, and newlines become
    /// spaces; null or blank values give an empty cell.
    /// </summary>
    static string Cell(string? v) => string.IsNullOrWhiteSpace(v) ? "" : v.Replace("|", "\\|").Replace("\n", " ").Trim();

    static string FormatParameters(ParsedComponent c)
    {
        var parts = new List<string>();
        int total = 0;
        foreach (var kv in c.Properties.OrderBy(k => k.Key, StringComparer.Ordinal))
        {
            if (string.IsNullOrWhiteSpace(kv.Value)) continue;
            // For a key such as "Sheet:Tolerance" only "Tolerance" is kept as the displayed name.
            int sep = kv.Key.IndexOf(':');
            var key = (sep >= 0 ? kv.Key[(sep + 1)..] : kv.Key).Trim();
            if (key.Length == 0 || ParamExcluded.Contains(key)) continue;
            var val = kv.Value.Trim();
            // Values over 48 characters are cut to 48 plus an ellipsis.
            if (val.Length > 48) val = val[..48] + "…";
            var item = key + "=" + val;
            // The running total counts each item plus its two-character separator; with items of
            // 150 and 200 characters the total is 354, so a 50-character item (404) is dropped and
            // an ellipsis ends the list.
            if (total + item.Length > 400) { parts.Add("…"); break; }
            parts.Add(item);
            total += item.Length + 2;
        }
        return string.Join("; ", parts);
    }
}

public sealed class ParsedComponent
{
    public string Designator = string.Empty;
    public string? Value;
    public string? Footprint;
    public string? Description;
    public string? PartType;
    public string? Library;
    public string? LibraryReference;
    public string? Manufacturer;
    public string? Mpn;
    public string? Sheet;
    public List<ParsedPin> Pins = new();
    public Dictionary<string, string?> Properties = new();
}

public sealed class ParsedPin
{
    public string Number = string.Empty;
    public string? Name;
    public string? ElectricalType;
    public string? Net;
}

public sealed class ParsedNet
{
    public string? Code;
    public string Name = string.Empty;
    public List<ParsedNetNode> Nodes = new();
}

public sealed class ParsedNetNode
{
    public string Designator = string.Empty;
    public string Pin = string.Empty;
    public string? PinFunction;
    public string? ElectricalType;
}
