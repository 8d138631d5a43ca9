using PelteRa.Assessment.Parsers.Netlist;
using PelteRa.Assessment.Parsers.Schematic;

namespace PelteRa.Assessment.Parsers;

/// <summary>Entry point for hardware design files: picks the schematic or netlist parser from the
/// file's extension and, for the netlist extensions several tools share, from its first token.</summary>
public static class DesignParser
{
    /// <summary>Extensions SPICE tools write; a ".net" file is only taken as SPICE when no other
    /// netlist format matches its content.</summary>
    private static readonly HashSet<string> SpiceExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".cir", ".sp", ".spi", ".spice", ".ckt"
    };

    /// <summary>Parses <paramref name="path"/> when it is a design file this part reads. False with a
    /// null <paramref name="reason"/> for any other file; false with the parser's message when the file
    /// has a design extension but does not parse.</summary>
    public static bool TryParseFile(string path, out ParsedDesign? design, out string? reason)
    {
        design = null;
        reason = null;
        string ext = Path.GetExtension(path).ToLowerInvariant();
        try
        {
            switch (ext)
            {
                case ".schdoc":
                    design = AltiumSchDocParser.ParseFile(path);
                    break;
                case ".kicad_sch":
                    design = KiCadSchematicParser.Parse(File.ReadAllText(path), path);
                    break;
                case ".sch":
                    {
                        // Only the XML (EAGLE) flavour of .sch is read; other tools' .sch files
                        // are refused with a reason.
                        string text = File.ReadAllText(path);
                        if (text.IndexOf("<eagle", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            reason = "not an EAGLE XML schematic";
                            return false;
                        }
                        design = EagleSchematicParser.Parse(text, path);
                        break;
                    }
                case ".net":
                    design = ParseNetlist(File.ReadAllText(path), path);
                    break;
                case ".dat":
                    {
                        // .dat is a common extension, so only a file holding Allegro sections
                        // counts as a design.
                        string text = File.ReadAllText(path);
                        if (!IsAllegro(text))
                            return false;
                        design = AllegroNetlistParser.Parse(text, path);
                        break;
                    }
                default:
                    if (!SpiceExtensions.Contains(ext))
                        return false;
                    design = SpiceNetlistParser.Parse(File.ReadAllText(path), path);
                    break;
            }
            return true;
        }
        catch (Exception ex)
        {
            design = null;
            reason = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Netlist formats are told apart by their opening: "(export" is KiCad, any other "(" OrCAD
    /// PCB II, a "PROTEL NETLIST" header or a "[" component block Protel, $PACKAGES/$NETS sections
    /// Allegro; anything else is read as SPICE.
    /// </summary>
    private static ParsedDesign ParseNetlist(string text, string path)
    {
        string head = text.TrimStart();
        if (head.StartsWith("(export", StringComparison.Ordinal))
            return KiCadNetlistParser.Parse(text, path);
        if (head.StartsWith("(", StringComparison.Ordinal) || head.StartsWith("{", StringComparison.Ordinal))
            return OrcadPcb2NetlistParser.Parse(text, path);
        if (head.StartsWith("PROTEL NETLIST", StringComparison.OrdinalIgnoreCase) || head.StartsWith("[", StringComparison.Ordinal))
            return ProtelNetlistParser.Parse(text, path);
        if (IsAllegro(text))
            return AllegroNetlistParser.Parse(text, path);
        return SpiceNetlistParser.Parse(text, path);
    }

    private static bool IsAllegro(string text) =>
        text.Contains("$PACKAGES", StringComparison.Ordinal) || text.Contains("$NETS", StringComparison.Ordinal);
}
